/*
 * Collects plain log lines, warnings and errors from static BelvirexLog events into three capped
 * buffers, and shows them in a modal with one tab per buffer. Unseen warnings and errors are
 * counted as badges. Each handler moves onto the component's dispatcher, appends and trims its
 * buffer, then calls OnLogUpdate, which merges bursts of events into a single render.
 * OnAfterRenderAsync clears the in-flight flag, scrolls the container through injected JavaScript
 * and replays any update it missed. ParseAnsi splits ANSI colour escapes into coloured segments,
 * and StripAnsi removes them for export.
 */
using System.Text;
using Belvirex.Foundation;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Belvirex.Components.Overlay;

public partial class LogOverlay : IDisposable
{
    /// <summary>
    /// Two global functions, installed by eval on the first render. One scrolls an element to its
    /// bottom. The other downloads a string as a UTF-8 text file through a temporary object URL,
    /// which is revoked 200 ms later.
    /// </summary>
    private const string JsHelpers =
        "window.belvirexLogScroll=function(el){if(el)el.scrollTop=el.scrollHeight;};" +
        "window.belvirexDownloadText=function(text,fname){var b=new Blob([text],{type:'text/plain;charset=utf-8'});var u=URL.createObjectURL(b);var a=document.createElement('a');a.href=u;a.download=fname;document.body.appendChild(a);a.click();setTimeout(function(){URL.revokeObjectURL(u);a.remove();},200);};";

    [Inject] private IJSRuntime JsRuntime { get; set; } = null!;

    [Inject] private INotificationService NotificationService { get; set; } = null!;

    private bool autoScroll = true;

    private readonly List<string> logLines = new();
    /// <summary>
    /// Per-buffer caps: once a buffer exceeds its cap, Trim drops the oldest entries.
    /// </summary>
    private int maxLogLines = 3000;

    private readonly List<string> warnings = new();
    private int maxWarningCount = 30;

    private readonly List<string> errors = new();
    private int maxErrorCount = 30;

    // 未查看的警告/错误数量，用于左下角按钮和页签上的角标
    private int warningBadge;
    private int errorBadge;

    // 每次日志刷新时自增，驱动左下角按钮上"有新日志"闪烁指示的重建。
    private int flashKey;

    /// <summary>
    /// Holds "log", "warning" or "error". Any other value falls into the log branch of
    /// CurrentMaxLines, ExportLogs and ClearLogs.
    /// </summary>
    private string activeKey = "log";

    private bool visible;
    /// <summary>
    /// Requests a scroll to the bottom. OnAfterRenderAsync consumes it only while the modal is
    /// visible.
    /// </summary>
    private bool scrollPending;

    /// <summary>
    /// isUpdating means a render has been requested but has not finished. updateMissed records that
    /// events arrived during that time.
    /// </summary>
    private bool isUpdating;
    private bool updateMissed;

    private ElementReference container;

    /// <summary>
    /// 当前激活页签对应的缓冲区最大条数。
    /// </summary>
    private int CurrentMaxLines
    {
        get
        {
            return activeKey switch
            {
                "warning" => maxWarningCount,
                "error" => maxErrorCount,
                _ => maxLogLines,
            };
        }
        // Changing a cap trims the matching buffer at once. Lowering the log cap from 3000 to 500
        // while 3000 lines are held drops the oldest 2500.
        set
        {
            switch (activeKey)
            {
                case "warning":
                    maxWarningCount = value;
                    Trim(warnings, value);
                    break;
                case "error":
                    maxErrorCount = value;
                    Trim(errors, value);
                    break;
                default:
                    maxLogLines = value;
                    Trim(logLines, value);
                    break;
            }
        }
    }

    private bool AutoScroll
    {
        get => autoScroll;
        // Turning auto-scroll on while the modal is open schedules a scroll. Turning it off leaves
        // an already pending scroll in place.
        set
        {
            autoScroll = value;
            if (value && visible)
                scrollPending = true;
        }
    }

    /// <summary>
    /// Removes from the front, so the newest max entries survive. For example, 3005 lines with max
    /// 3000 lose the first 5.
    /// </summary>
    static void Trim(List<string> list, int max)
    {
        if (list.Count > max)
            list.RemoveRange(0, list.Count - max);
    }

    /// <summary>
    /// Counts above 99 are shown as "99+", so 100 displays "99+".
    /// </summary>
    static string BadgeText(int count) => count > 99 ? "99+" : count.ToString();

    protected override void OnInitialized()
    {
        BelvirexLog.WarningLogged += OnWarning;
        BelvirexLog.ErrorLogged += OnError;
        BelvirexLog.Logging += OnLogging;
    }

    /// <summary>
    /// The BelvirexLog events are static, so the handlers must be removed or the component stays
    /// referenced after disposal.
    /// </summary>
    public void Dispose()
    {
        BelvirexLog.WarningLogged -= OnWarning;
        BelvirexLog.ErrorLogged -= OnError;
        BelvirexLog.Logging -= OnLogging;
    }

    /// <summary>
    /// The isUpdating flag set in OnLogUpdate is cleared here, once the browser has the render, and
    /// events that arrived before that get one more render, after this one's scroll. The helpers are
    /// installed on the first render, before any scroll call can need belvirexLogScroll.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        isUpdating = false;
        if (firstRender)
            await JsRuntime.InvokeVoidAsync("eval", JsHelpers);
        // While the modal is hidden, the flag stays set for a later render.
        if (scrollPending && visible)
        {
            scrollPending = false;
            await JsRuntime.InvokeVoidAsync("belvirexLogScroll", container);
        }
        if (updateMissed)
        {
            updateMissed = false;
            // The replay runs after the scroll. It sets isUpdating again and queues one more
            // render covering every event that arrived meanwhile.
            OnLogUpdate();
        }
    }

    /// <summary>
    /// Coalesces bursts: while a render is on its way, later events only add to the buffers and are
    /// drawn together by the render that OnAfterRenderAsync queues for them.
    /// </summary>
    private void OnLogUpdate()
    {
        if (isUpdating)
        {
            updateMissed = true;
            return;
        }
        isUpdating = true;

        flashKey++;
        if (AutoScroll)
            scrollPending = true;
        InvokeAsync(StateHasChanged);
    }

    private void OnWarning(string message)
    {
        // Buffer and badge changes go through InvokeAsync so they are serialized with rendering,
        // whatever thread raised the event.
        InvokeAsync(() =>
        {
            NotificationService.Warning(new NotificationConfig()
            {
                Key = "logWarning",
                Description = message,
            });
            // The "\n---" suffix separates multi-line entries in the view and in exported files.
            warnings.Add(message + "\n---");
            Trim(warnings, maxWarningCount);
            // Only counts warnings the user is not looking at, meaning the modal is hidden or
            // another tab is active.
            if (!visible || activeKey != "warning")
                warningBadge++;
            OnLogUpdate();
        });
    }

    private void OnError(string message)
    {
        InvokeAsync(() =>
        {
            NotificationService.Error(new NotificationConfig()
            {
                Description = message,
                Key = "logError",
            });
            errors.Add(message + "\n---");
            Trim(errors, maxErrorCount);
            if (!visible || activeKey != "error")
                errorBadge++;
            OnLogUpdate();
        });
    }

    private void OnLogging(string line)
    {
        InvokeAsync(() =>
        {
            // Plain log lines raise no notification and add no badge.
            logLines.Add(line);
            Trim(logLines, maxLogLines);
            OnLogUpdate();
        });
    }

    /// <summary>
    /// Clears only the badge of the tab already active, and schedules a scroll when auto-scroll is
    /// on.
    /// </summary>
    private void OpenModal()
    {
        visible = true;
        ClearBadge(activeKey);
        if (AutoScroll)
            scrollPending = true;
    }

    private void OnActiveKeyChanged(string key)
    {
        activeKey = key;
        ClearBadge(key);
        if (AutoScroll)
            scrollPending = true;
    }

    /// <summary>
    /// The "log" key clears nothing, because the log tab has no badge.
    /// </summary>
    private void ClearBadge(string key)
    {
        if (key == "warning")
            warningBadge = 0;
        else if (key == "error")
            errorBadge = 0;
    }

    private async Task ExportLogs()
    {
        // Picks the buffer and the file-name prefix together. An unknown key exports the log
        // buffer.
        var (buffer, prefix) = activeKey switch
        {
            "warning" => (warnings, "warning"),
            "error" => (errors, "error"),
            _ => (logLines, "log"),
        };

        var sb = new StringBuilder();
        foreach (var line in buffer)
            sb.AppendLine(StripAnsi(line));

        // The file name combines the prefix with the local time to the second, so repeated exports
        // get distinct names.
        await JsRuntime.InvokeVoidAsync("belvirexDownloadText", sb.ToString(), $"belvirex-{prefix}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
    }

    /// <summary>
    /// Caps stay unchanged. The badge of the cleared tab is reset with its buffer.
    /// </summary>
    private void ClearLogs()
    {
        switch (activeKey)
        {
            case "warning":
                warnings.Clear();
                warningBadge = 0;
                break;
            case "error":
                errors.Clear();
                errorBadge = 0;
                break;
            default:
                logLines.Clear();
                break;
        }
    }

    /// <summary>
    /// One run of text with its CSS colour. An empty Color means the default colour.
    /// </summary>
    private readonly struct AnsiSegment
    {
        public AnsiSegment(string text, string color)
        {
            Text = text;
            Color = color;
        }

        public string Text { get; }

        public string Color { get; }
    }

    /// <summary>
    /// Maps foreground SGR codes 30–37 and bright 90–97 to hex colours. ParseAnsi ignores any code
    /// outside this table other than 0 and 39.
    /// </summary>
    private static readonly Dictionary<int, string> ColorMap = new()
    {
        { 30, "#000000" }, { 31, "#cd3131" }, { 32, "#0dbc79" }, { 33, "#e5e510" },
        { 34, "#2472c8" }, { 35, "#bc3fbc" }, { 36, "#11a8cd" }, { 37, "#e5e5e5" },
        { 90, "#666666" }, { 91, "#f14c4c" }, { 92, "#23d18b" }, { 93, "#f5f543" },
        { 94, "#3b8eea" }, { 95, "#d670d6" }, { 96, "#29b8db" }, { 97, "#e5e5e5" },
    };

    /// <summary>
    /// Scans for ESC '[' and treats everything up to the next 'm' as one sequence. Before applying
    /// it, the text gathered so far is flushed with the colour in effect. Each ';'-separated code
    /// is then applied in order: 0 or 39 resets the colour, mapped codes set it, and others are
    /// skipped. For example, "\x1b[31mERR\x1b[0m ok" yields ("ERR", "#cd3131") and (" ok", "").
    /// </summary>
    private static List<AnsiSegment> ParseAnsi(string text)
    {
        var list = new List<AnsiSegment>();
        var sb = new StringBuilder();
        var currentColor = "";

        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\x1b' && i + 1 < text.Length && text[i + 1] == '[')
            {
                if (sb.Length > 0)
                {
                    list.Add(new AnsiSegment(sb.ToString(), currentColor));
                    sb.Clear();
                }

                var end = text.IndexOf('m', i + 2);
                // With no closing 'm', parsing stops. Text from the escape onward is dropped.
                if (end < 0)
                    break;
                var paramsStr = text.Substring(i + 2, end - i - 2);
                var codes = paramsStr.Split(';', StringSplitOptions.RemoveEmptyEntries);
                foreach (var code in codes)
                {
                    if (!int.TryParse(code, out var num))
                        continue;
                    if (num == 0 || num == 39)
                        currentColor = "";
                    else if (ColorMap.TryGetValue(num, out var c))
                        currentColor = c;
                }

                // Moving to the 'm' lets the loop increment resume just after the sequence.
                i = end;
            }
            else
            {
                sb.Append(text[i]);
            }
        }

        if (sb.Length > 0)
            list.Add(new AnsiSegment(sb.ToString(), currentColor));

        // An empty line, or one made only of escapes, yields a single segment holding the raw
        // text. Callers therefore always receive at least one segment.
        if (list.Count == 0)
            list.Add(new AnsiSegment(text, ""));

        return list;
    }

    /// <summary>
    /// 剥掉 ANSI 转义序列，用于导出时写出纯文本。
    /// </summary>
    private static string StripAnsi(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // Follows the same rules as ParseAnsi: a sequence runs to the next 'm' and is skipped,
            // and an unterminated escape cuts off the rest of the line.
            if (text[i] == '\x1b' && i + 1 < text.Length && text[i + 1] == '[')
            {
                var end = text.IndexOf('m', i + 2);
                if (end < 0)
                    break;
                i = end;
            }
            else
            {
                sb.Append(text[i]);
            }
        }

        return sb.ToString();
    }
}
