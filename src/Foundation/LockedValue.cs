namespace Belvirex.Foundation;

/// <summary>
/// A value that is only read or changed under its lock.
/// </summary>
public class LockedValue<T>(T value)
{
    public void Query(Action<T> reader)
    {
        lock (this)
            reader(value);
    }
}
