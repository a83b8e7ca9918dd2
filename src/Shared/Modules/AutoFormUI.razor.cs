/*
 * Renders an editor for any configuration object by reflecting over its public readable instance
 * properties, with a toggle between a form view and a JSON text view. OnParametersSet collects the
 * properties and serializes the object with Newtonsoft.Json. RenderField, RenderCollectionField,
 * RenderNestedObject and RenderNestedField then pick an editor for each property by its type at
 * render time. Form edits write straight into Configuration through reflection, and NotifyChanged
 * re-serializes the JSON and raises ConfigurationChanged. In the JSON view, typed text is held
 * until the apply button parses it into a new instance of the object's runtime type, which then
 * replaces Configuration.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using OneOf;
using System.Collections;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Belvirex.Components.Shared.Modules;

public class AutoFormUI : ComponentBase
{
    /// <summary>
    /// Must be non-null whenever parameters are set, because RefreshProperties and the render
    /// fragments call GetType and GetValue on it. Form editors change this instance in place, while
    /// a JSON apply assigns a freshly deserialized instance to it.
    /// </summary>
    [Parameter] public object Configuration { get; set; }
    /// <summary>
    /// Raised after every form edit and after every successful JSON apply, carrying the current
    /// instance. The returned task is discarded, so the handler runs without this component waiting
    /// for it.
    /// </summary>
    [Parameter] public EventCallback<object> ConfigurationChanged { get; set; }

    /// <summary>
    /// Only the value "form" selects the form view; any other value, in practice "json" from the
    /// radio group, selects the JSON view.
    /// </summary>
    private string viewMode = "form";
    /// <summary>
    /// Holds the indented serialization of Configuration, refreshed on each parameter set and each
    /// form edit; in the JSON view it also holds the user's unapplied text.
    /// </summary>
    private string jsonText = "{}";
    /// <summary>
    /// An empty string means no error alert is rendered; SyncToJson and a successful parse both
    /// reset it.
    /// </summary>
    private string jsonError = "";
    /// <summary>
    /// Set by typing in the JSON area and cleared by ApplyJsonChanges; while false the apply button
    /// is disabled.
    /// </summary>
    private bool isJsonDirty = false;
    /// <summary>
    /// Readable public instance properties of Configuration's runtime type, rebuilt by
    /// RefreshProperties; an empty list switches the form view to a placeholder.
    /// </summary>
    private readonly List<PropertyInfo> properties = new();

    /// <summary>
    /// Sequence numbers are constants per call site so Blazor's diff can match frames between
    /// renders. The mode toggle sits absolutely in the top-right corner over both views, and the
    /// form's right padding keeps fields from running under it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "style", "position: relative;");

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "style", "position: absolute; top: 0; right: 0; z-index: 10;");
        __builder.OpenComponent<RadioGroup<string>>(4);
        __builder.AddComponentParameter(5, "ButtonStyle", RadioButtonStyle.Solid);
        __builder.AddComponentParameter(6, "Size", InputSize.Small);
        __builder.AddComponentParameter(7, "Value", viewMode);
        // Switching modes only sets viewMode: nothing is serialized or parsed, so unapplied JSON
        // text and its dirty flag survive a trip to the form view and back.
        __builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => viewMode = v));
        __builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => viewMode));
        __builder.AddAttribute(10, "ChildContent", (RenderFragment)(builder2 =>
        {
            builder2.OpenComponent<Radio<string>>(11);
            builder2.AddComponentParameter(12, "RadioButton", true);
            builder2.AddComponentParameter(13, "Value", "form");
            builder2.AddAttribute(14, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<Icon>(15);
                builder3.AddComponentParameter(16, "Type", IconType.Outline.Form);
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();

            builder2.OpenComponent<Radio<string>>(17);
            builder2.AddComponentParameter(18, "RadioButton", true);
            builder2.AddComponentParameter(19, "Value", "json");
            builder2.AddAttribute(20, "ChildContent", (RenderFragment)(builder3 =>
            {
                builder3.OpenComponent<Icon>(21);
                builder3.AddComponentParameter(22, "Type", IconType.Outline.Code);
                builder3.CloseComponent();
            }));
            builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();

        if (viewMode == "form")
        {
            // A type with no readable public properties gets the empty-state placeholder instead
            // of an empty form.
            if (properties.Count == 0)
            {
                __builder.OpenComponent<AntDesign.Empty>(23);
                __builder.AddComponentParameter(24, "Description", (OneOf<string, bool?>)"无可配置项");
                __builder.AddComponentParameter(25, "Style", "padding: 40px 0;");
                __builder.CloseComponent();
            }
            else
            {
                // Configuration is passed as the form model, but the context argument is unused:
                // every field reads and writes through reflection rather than form binding.
                __builder.OpenComponent<Form<object>>(26);
                __builder.AddComponentParameter(27, "Model", Configuration);
                __builder.AddComponentParameter(28, "Layout", FormLayout.Vertical);
                __builder.AddComponentParameter(29, "Style", "padding-right: 60px;");
                __builder.AddAttribute(30, "ChildContent", (RenderFragment<object>)(context => builder2 =>
                {
                    // One FormItem per property, in the order GetProperties returned them.
                    foreach (var prop in properties)
                    {
                        builder2.OpenComponent<FormItem>(31);
                        builder2.AddAttribute(32, "LabelTemplate", (RenderFragment)(builder3 =>
                        {
                            builder3.OpenElement(33, "div");
                            builder3.OpenElement(34, "div");
                            builder3.AddContent(35, GetLabel(prop));
                            builder3.CloseElement();
                            // The subtitle line appears only when GetDescription yields text that
                            // differs from the property name.
                            if (GetDescription(prop) is string desc)
                            {
                                builder3.OpenElement(36, "div");
                                builder3.AddAttribute(37, "style", "font-size: 12px; color: rgba(0,0,0,0.45); font-weight: normal; margin-top: 2px;");
                                builder3.AddContent(38, desc);
                                builder3.CloseElement();
                            }
                            builder3.CloseElement();
                        }));
                        builder2.AddAttribute(39, "ChildContent", (RenderFragment)(builder3 =>
                        {
                            // RenderField returns a fragment that reads the property value when it
                            // renders, so each re-render shows the current value.
                            builder3.AddContent(40, RenderField(prop));
                        }));
                        builder2.CloseComponent();
                    }
                }));
                __builder.CloseComponent();
            }
        }
        else
        {
            __builder.OpenElement(41, "div");
            __builder.AddAttribute(42, "style", "display: flex; flex-direction: column; gap: 16px;");

            __builder.OpenComponent<AntDesign.TextArea>(43);
            __builder.AddComponentParameter(44, "AutoSize", true);
            __builder.AddComponentParameter(45, "MinRows", 10u);
            __builder.AddComponentParameter(46, "Style", "font-family: monospace;");
            // Typing marks the text dirty, which enables the apply button; the text itself reaches
            // jsonText through ValueChanged, and nothing is parsed until the button is clicked.
            __builder.AddComponentParameter(47, "OnInput", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { isJsonDirty = true; }));
            __builder.AddComponentParameter(48, "Value", jsonText);
            __builder.AddComponentParameter(49, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => jsonText = v));
            __builder.AddComponentParameter(50, "ValueExpression", (Expression<Func<string>>)(() => jsonText));
            __builder.CloseComponent();

            // Shows the message left by the last failed parse.
            if (!string.IsNullOrEmpty(jsonError))
            {
                __builder.OpenComponent<Alert>(51);
                __builder.AddComponentParameter(52, "Type", AlertType.Error);
                __builder.AddComponentParameter(53, "ShowIcon", true);
                __builder.AddComponentParameter(54, "Message", jsonError);
                __builder.CloseComponent();
            }

            __builder.OpenComponent<Flex>(55);
            __builder.AddComponentParameter(56, "Justify", (OneOf<FlexJustify, string>)FlexJustify.FlexEnd);
            __builder.AddAttribute(57, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<AntDesign.Button>(58);
                builder2.AddComponentParameter(59, "Type", ButtonType.Primary);
                builder2.AddComponentParameter(60, "Icon", IconType.Outline.Check);
                // Handlers created with this as receiver make the component re-render after they
                // run, so the error alert or the refreshed form appears right away.
                builder2.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyJsonChanges));
                // Stays disabled until the user types, so applying unchanged text is not offered.
                builder2.AddComponentParameter(62, "Disabled", !isJsonDirty);
                builder2.AddAttribute(63, "ChildContent", (RenderFragment)(builder3 =>
                {
                    builder3.AddContent(64, "完成编辑");
                }));
                builder2.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Runs on first render and whenever the parent supplies parameters again. It rebuilds the
    /// property list, since a new object may have a different type, and re-serializes, which
    /// replaces any unapplied JSON text and clears the error.
    /// </summary>
    protected override void OnParametersSet()
    {
        RefreshProperties();
        SyncToJson();
    }

    private void RefreshProperties()
    {
        // The list is reused across calls, so clearing first keeps properties from piling up in
        // duplicate.
        properties.Clear();
        var type = Configuration.GetType();
        var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var prop in props)
        {
            // Write-only properties are skipped because they cannot be shown; read-only ones are
            // kept, and a simple value among them is shown as text, as no editor can set it.
            if (prop.CanRead)
                properties.Add(prop);
        }
    }

    private void SyncToJson()
    {
        // Newtonsoft's indented formatting gives one member per line, which the auto-sizing text
        // area shows in full.
        jsonText = Newtonsoft.Json.JsonConvert.SerializeObject(Configuration, Newtonsoft.Json.Formatting.Indented);
        jsonError = "";
    }

    /// <summary>
    /// Deserializes into the runtime type of the current Configuration, not object, so the result
    /// keeps the concrete type. On success it swaps in the new instance, clears the error, rebuilds
    /// the property list and notifies the parent; jsonText keeps the user's own formatting. If the
    /// text parses to null, as with the literal null, nothing changes and no error is shown. Any
    /// exception leaves Configuration untouched and puts its message in jsonError.
    /// </summary>
    private void SyncFromJson()
    {
        try
        {
            var newObj = Newtonsoft.Json.JsonConvert.DeserializeObject(jsonText, Configuration.GetType());
            if (newObj != null)
            {
                Configuration = newObj;
                jsonError = "";
                RefreshProperties();
                _ = ConfigurationChanged.InvokeAsync(Configuration);
            }
        }
        catch (Exception ex)
        {
            jsonError = $"JSON 格式错误: {ex.Message}";
        }
    }

    private void ApplyJsonChanges()
    {
        // Cleared before parsing, so even a failed parse disables the button until the user types
        // again.
        isJsonDirty = false;
        SyncFromJson();
    }

    private void SetValue(PropertyInfo prop, object value)
    {
        // Top-level edits write straight into the live Configuration instance and are then
        // announced.
        prop.SetValue(Configuration, value);
        NotifyChanged();
    }

    private void SetNestedValue(object parent, PropertyInfo prop, object value, PropertyInfo owner)
    {
        // For a class, parent is the same object Configuration holds, so this write already
        // updates the configuration.
        prop.SetValue(parent, value);
        // A struct is edited in a boxed copy, which is then stored back into the property holding it.
        if (parent.GetType().IsValueType)
            owner.SetValue(Configuration, parent);
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        // Re-serializing keeps the JSON view in step with form edits, and it also clears any old
        // parse error.
        SyncToJson();
        _ = ConfigurationChanged.InvokeAsync(Configuration);
    }

    private string GetLabel(PropertyInfo prop)
    {
        // The DisplayName is used when present and non-empty; otherwise the raw property name is
        // used.
        var displayNameAttr = prop.GetCustomAttribute<DisplayNameAttribute>();
        if (displayNameAttr != null && !string.IsNullOrEmpty(displayNameAttr.DisplayName))
            return displayNameAttr.DisplayName;
        return prop.Name;
    }

    private string GetDescription(PropertyInfo prop)
    {
        var descAttr = prop.GetCustomAttribute<DescriptionAttribute>();
        // A description equal to the property name is dropped. For example, Description("Port") on
        // a property named Port adds no subtitle.
        if (descAttr != null && !string.IsNullOrEmpty(descAttr.Description) && descAttr.Description != prop.Name)
            return descAttr.Description;
        return null;
    }

    private bool IsSimpleType(Type type)
    {
        // Nullable wrappers are unwrapped first, so int? counts as simple. Primitives, string and
        // decimal count as simple; DateTime, Guid and enums do not.
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type == typeof(string) || type == typeof(decimal);
    }

    private bool IsComplexType(Type type)
    {
        // True for everything IsSimpleType rejects, so enums, DateTime and collections all pass;
        // RenderField tests collections before this.
        return !IsSimpleType(type) && type != typeof(string);
    }

    /// <summary>
    /// Only arrays and exact List&lt;T&gt; count; a property typed IList&lt;T&gt;,
    /// Collection&lt;T&gt; or another list class returns false and is rendered as a nested object.
    /// elementType stays object when false.
    /// </summary>
    private bool IsCollectionType(Type type, out Type elementType)
    {
        elementType = typeof(object);
        if (type.IsArray)
        {
            elementType = type.GetElementType();
            return true;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            elementType = type.GetGenericArguments()[0];
            return true;
        }
        return false;
    }

    private object GetPropertyValue(object obj, PropertyInfo prop)
    {
        try
        {
            // Any exception from the getter, including an indexer read with no index, becomes
            // null, so one failing cell does not break the table.
            return prop.GetValue(obj);
        }
        catch
        {
            return null;
        }
    }

    private IList GetOrCreateList(PropertyInfo prop)
    {
        // Expects prop to be an array or a List<T>, since only AddListItem calls it, after
        // IsCollectionType. An existing list is returned as it is; a null value is replaced by an
        // empty one of the declared kind and stored.
        var value = prop.GetValue(Configuration);
        if (value is not IList list)
        {
            // An array has a fixed size, so AddListItem and RemoveListItem replace it with a
            // resized copy; a List<T> grows and shrinks in place.
            if (prop.PropertyType.IsArray)
                list = Array.CreateInstance(prop.PropertyType.GetElementType(), 0);
            else
                list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(prop.PropertyType.GetGenericArguments()[0]));
            prop.SetValue(Configuration, list);
        }
        return list;
    }

    private void AddListItem(PropertyInfo prop, Type elementType)
    {
        var list = GetOrCreateList(prop);
        // Simple elements start as "" for string and as the default value otherwise, such as 0 or
        // false. Other element types are built through their parameterless constructor.
        object newItem = IsSimpleType(elementType) 
            ? (elementType == typeof(string) ? "" : Activator.CreateInstance(elementType)) 
            : Activator.CreateInstance(elementType);
        // An array cannot grow, so a copy one element longer is stored in the property. For
        // example, int[] {3, 5} becomes {3, 5, 0}.
        if (list is Array)
            prop.SetValue(Configuration, new ArrayList(list) { newItem }.ToArray(elementType));
        else
            list.Add(newItem);
        NotifyChanged();
    }

    private void RemoveListItem(PropertyInfo prop, int index)
    {
        // Re-reads the property so removal acts on the array or list it holds now, not on one
        // captured at render time.
        var list = prop.GetValue(Configuration) as IList;
        // An out-of-range index, including -1 from a failed lookup, changes nothing and raises no
        // notification.
        if (list != null && index >= 0 && index < list.Count)
        {
            if (list is Array)
            {
                var items = new ArrayList(list);
                items.RemoveAt(index);
                // The element type comes from the runtime array. For example, removing index 1
                // from {3, 5, 0} stores the new array {3, 0}.
                prop.SetValue(Configuration, items.ToArray(list.GetType().GetElementType()!));
            }
            else
                list.RemoveAt(index);
            NotifyChanged();
        }
    }

    /// <summary>
    /// Rows are matched with IndexOf and Remove, which use Equals, so for classes without an Equals
    /// override the row object itself is matched, and only the first match goes. A missing array
    /// row yields index -1 and is ignored. The List path notifies even if nothing was removed, and
    /// a null list does nothing.
    /// </summary>
    private void RemoveNestedListItem(PropertyInfo prop, IList list, object item)
    {
        if (list is Array)
            RemoveListItem(prop, list.IndexOf(item));
        else if (list != null)
        {
            list.Remove(item);
            NotifyChanged();
        }
    }

    /// <summary>
    /// Branch order matters: a read-only simple value is caught first, then the exact scalar types,
    /// then collections before the broader complex test, and whatever is left is shown as text.
    /// </summary>
    private RenderFragment RenderField(PropertyInfo prop)
    {
        return __builder =>
        {
            var value = prop.GetValue(Configuration);
            var type = prop.PropertyType;
            var actualType = Nullable.GetUnderlyingType(type) ?? type;

            // A get-only property has no setter for the editors below, so a simple value is shown
            // read-only.
            if (!prop.CanWrite && IsSimpleType(actualType))
            {
                __builder.OpenElement(30, "span");
                __builder.AddAttribute(31, "style", "color: rgba(0,0,0,0.45); font-style: italic;");
                __builder.AddContent(32, value?.ToString() ?? "null");
                __builder.CloseElement();
                return;
            }

            // A null bool? shows as off; toggling stores a real true or false.
            if (actualType == typeof(bool))
            {
                __builder.OpenComponent<AntDesign.Switch>(0);
                __builder.AddComponentParameter(1, "Checked", (bool)(value ?? false));
                __builder.AddComponentParameter(2, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool v) => SetValue(prop, v)));
                __builder.CloseComponent();
                return;
            }

            // A null nullable number shows as 0, and once edited it is stored as a number; these
            // editors cannot set it back to null.
            if (actualType == typeof(int))
            {
                __builder.OpenComponent<AntDesign.InputNumber<int>>(3);
                __builder.AddComponentParameter(4, "Value", (int)(value ?? 0));
                __builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, (int v) => SetValue(prop, v)));
                __builder.CloseComponent();
                return;
            }

            if (actualType == typeof(long))
            {
                __builder.OpenComponent<AntDesign.InputNumber<long>>(6);
                __builder.AddComponentParameter(7, "Value", (long)(value ?? 0L));
                __builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<long>(this, (long v) => SetValue(prop, v)));
                __builder.CloseComponent();
                return;
            }

            // float and double get a 0.1 step, while int and long keep the spinner's default step.
            if (actualType == typeof(float))
            {
                __builder.OpenComponent<AntDesign.InputNumber<float>>(9);
                __builder.AddComponentParameter(10, "Value", (float)(value ?? 0f));
                __builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<float>(this, (float v) => SetValue(prop, v)));
                __builder.AddComponentParameter(12, "Step", 0.1f);
                __builder.CloseComponent();
                return;
            }

            if (actualType == typeof(double))
            {
                __builder.OpenComponent<AntDesign.InputNumber<double>>(13);
                __builder.AddComponentParameter(14, "Value", (double)(value ?? 0.0));
                __builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<double>(this, (double v) => SetValue(prop, v)));
                __builder.AddComponentParameter(16, "Step", 0.1);
                __builder.CloseComponent();
                return;
            }

            // The editor is chosen again on every render. A value over 100 characters or
            // containing a newline gets an auto-sizing text area of at least 3 rows, so a
            // 120-character value uses it, and a short value switches over as soon as it passes
            // that limit.
            if (actualType == typeof(string))
            {
                var stringValue = value?.ToString() ?? "";
                if (stringValue.Length > 100 || stringValue.Contains('\n'))
                {
                    __builder.OpenComponent<AntDesign.TextArea>(17);
                    __builder.AddComponentParameter(18, "Value", stringValue);
                    __builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => SetValue(prop, v)));
                    __builder.AddComponentParameter(20, "AutoSize", true);
                    __builder.AddComponentParameter(21, "MinRows", 3u);
                    __builder.CloseComponent();
                    return;
                }
                __builder.OpenComponent<AntDesign.Input<string>>(22);
                __builder.AddComponentParameter(23, "Value", stringValue);
                __builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => SetValue(prop, v)));
                __builder.CloseComponent();
                return;
            }

            // Tested on the declared type before IsComplexType, because arrays and lists would
            // pass that test too.
            if (IsCollectionType(type, out var elementType))
            {
                __builder.AddContent(25, RenderCollectionField(prop, value, elementType));
                return;
            }

            // Catches every non-simple type that is not a recognized collection, including enums,
            // DateTime and Guid.
            if (IsComplexType(actualType))
            {
                __builder.AddContent(26, RenderNestedObject(prop, value, actualType));
                return;
            }

            // Reached by simple types with no editor here, such as decimal, byte, char or short,
            // whether or not they are writable. For example, a decimal 2.5 is shown as the text
            // 2.5, and null as "null".
            __builder.OpenElement(27, "span");
            __builder.AddAttribute(28, "style", "color: rgba(0,0,0,0.45); font-style: italic;");
            __builder.AddContent(29, value?.ToString() ?? "null");
            __builder.CloseElement();
        };
    }

    private RenderFragment RenderCollectionField(PropertyInfo prop, object value, Type elementType)
    {
        // A null or non-IList value leaves list null: simple lists then show only the add button,
        // and object lists show an empty table.
        var list = value as IList;
        bool isSimple = IsSimpleType(elementType);

        return __builder =>
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "style", "border: 1px solid #f0f0f0; border-radius: 8px; padding: 12px;");
            if (isSimple)
            {
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        // Each handler needs its own copy of the index; capturing the shared for
                        // variable would give every button the final count.
                        var idx = i;
                        __builder.OpenElement(2, "div");
                        __builder.AddAttribute(3, "style", "display: flex; gap: 8px; margin-bottom: 8px; align-items: center;");
                        if (elementType == typeof(string))
                        {
                            __builder.OpenComponent<AntDesign.Input<string>>(4);
                            __builder.AddComponentParameter(5, "Value", (string)(list[idx] ?? ""));
                            // Writes into the captured list instance. For arrays the element is
                            // replaced in place within the same array the property holds, so no
                            // reassignment is needed.
                            __builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => { list[idx] = v; NotifyChanged(); }));
                            __builder.AddComponentParameter(7, "Style", "flex: 1;");
                            __builder.CloseComponent();
                        }
                        else if (elementType == typeof(int))
                        {
                            __builder.OpenComponent<AntDesign.InputNumber<int>>(8);
                            __builder.AddComponentParameter(9, "Value", (int)(list[idx] ?? 0));
                            __builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int>(this, (int v) => { list[idx] = v; NotifyChanged(); }));
                            __builder.AddComponentParameter(11, "Style", "flex: 1;");
                            __builder.CloseComponent();
                        }
                        else if (elementType == typeof(float))
                        {
                            __builder.OpenComponent<AntDesign.InputNumber<float>>(12);
                            __builder.AddComponentParameter(13, "Value", (float)(list[idx] ?? 0f));
                            __builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<float>(this, (float v) => { list[idx] = v; NotifyChanged(); }));
                            __builder.AddComponentParameter(15, "Style", "flex: 1;");
                            __builder.AddComponentParameter(16, "Step", 0.1f);
                            __builder.CloseComponent();
                        }
                        else
                        {
                            // Other simple element types, such as long, double, bool or decimal,
                            // are shown disabled, though they can still be removed and added.
                            __builder.OpenComponent<AntDesign.Input<string>>(17);
                            __builder.AddComponentParameter(18, "Value", list[idx]?.ToString() ?? "");
                            __builder.AddComponentParameter(19, "Style", "flex: 1;");
                            __builder.AddComponentParameter(20, "Disabled", true);
                            __builder.CloseComponent();
                        }
                        __builder.OpenComponent<AntDesign.Button>(21);
                        __builder.AddComponentParameter(22, "Danger", true);
                        __builder.AddComponentParameter(23, "Size", ButtonSize.Small);
                        __builder.AddComponentParameter(24, "Icon", IconType.Outline.Delete);
                        __builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveListItem(prop, idx)));
                        __builder.CloseComponent();
                        __builder.CloseElement();
                    }
                }
                __builder.OpenComponent<AntDesign.Button>(26);
                __builder.AddComponentParameter(27, "Size", ButtonSize.Small);
                __builder.AddComponentParameter(28, "Icon", IconType.Outline.Plus);
                __builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddListItem(prop, elementType)));
                __builder.AddAttribute(30, "ChildContent", (RenderFragment)(builder2 =>
                {
                    builder2.AddContent(31, "添加");
                }));
                __builder.CloseComponent();
            }
            else
            {
                // Object elements are listed read-only in a table without pagination, one row per
                // item, with a delete button per row and an add button below.
                __builder.OpenComponent<AntDesign.Table<object>>(32);
                __builder.AddComponentParameter(33, "DataSource", list?.Cast<object>() ?? Enumerable.Empty<object>());
                __builder.AddComponentParameter(34, "Bordered", true);
                __builder.AddComponentParameter(35, "Size", TableSize.Small);
                __builder.AddComponentParameter(36, "HidePagination", true);
                __builder.AddAttribute(37, "ChildContent", (RenderFragment<object>)(context => builder2 =>
                {
                    // Columns come from the declared element type, not from each row's runtime
                    // type; indexers are not filtered out here and render as empty cells through
                    // GetPropertyValue.
                    foreach (var subProp in elementType.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead))
                    {
                        builder2.OpenComponent<PropertyColumn<object, object>>(38);
                        builder2.AddComponentParameter(39, "Property", (Expression<Func<object, object>>)(c => GetPropertyValue(c, subProp)));
                        builder2.AddComponentParameter(40, "Title", GetLabel(subProp));
                        builder2.CloseComponent();
                    }
                    builder2.OpenComponent<ActionColumn>(41);
                    builder2.AddComponentParameter(42, "Title", "操作");
                    builder2.AddAttribute(43, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenComponent<AntDesign.Button>(44);
                        builder3.AddComponentParameter(45, "Size", ButtonSize.Small);
                        builder3.AddComponentParameter(46, "Danger", true);
                        // context is the row item, which RemoveNestedListItem looks up in the list
                        // captured for this render.
                        builder3.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveNestedListItem(prop, list, context)));
                        builder3.AddAttribute(48, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.AddContent(49, "删除");
                        }));
                        builder3.CloseComponent();
                    }));
                    builder2.CloseComponent();
                }));
                __builder.CloseComponent();

                __builder.OpenComponent<AntDesign.Button>(50);
                __builder.AddComponentParameter(51, "Size", ButtonSize.Small);
                __builder.AddComponentParameter(52, "Style", "margin-top: 8px;");
                __builder.AddComponentParameter(53, "Icon", IconType.Outline.Plus);
                // New elements are built with Activator.CreateInstance, so the element type needs
                // a parameterless constructor.
                __builder.AddComponentParameter(54, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddListItem(prop, elementType)));
                __builder.AddAttribute(55, "ChildContent", (RenderFragment)(builder2 =>
                {
                    builder2.AddContent(56, "添加");
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        };
    }

    private RenderFragment RenderNestedObject(PropertyInfo prop, object value, Type type)
    {
        return __builder =>
        {
            // A null object is offered an initialize button instead of fields. Because type has
            // been unwrapped, a null Nullable struct gets a default struct.
            if (value == null)
            {
                __builder.OpenComponent<AntDesign.Button>(0);
                __builder.AddComponentParameter(1, "Size", ButtonSize.Small);
                __builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue(prop, Activator.CreateInstance(type))));
                __builder.AddAttribute(3, "ChildContent", (RenderFragment)(builder2 =>
                {
                    builder2.AddContent(4, "初始化");
                }));
                __builder.CloseComponent();
                return;
            }

            // Nested groups show only one level deep: RenderNestedField gives no editor to
            // collections or objects inside them.
            // Indexers are left out: they cannot be read without an index.
            var subProperties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToList();
            if (subProperties.Count == 0)
            {
                // A type with no readable non-indexer properties gets a plain placeholder instead
                // of a group.
                __builder.AddMarkupContent(5, "<span style=\"color: rgba(0,0,0,0.45);\">无可配置项</span>");
                return;
            }

            // A details element without the open attribute starts collapsed, and the summary with
            // the property label toggles it.
            __builder.OpenElement(6, "details");
            __builder.AddAttribute(7, "style", "border: 1px solid #f0f0f0; border-radius: 8px; padding: 12px;");
            __builder.OpenElement(8, "summary");
            __builder.AddAttribute(9, "style", "cursor: pointer; font-weight: 500; padding: 8px 0;");
            __builder.AddContent(10, GetLabel(prop));
            __builder.CloseElement();
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "style", "padding-top: 12px;");
            foreach (var subProp in subProperties)
            {
                __builder.OpenComponent<FormItem>(13);
                __builder.AddAttribute(14, "LabelTemplate", (RenderFragment)(builder2 =>
                {
                    builder2.OpenElement(15, "div");
                    builder2.OpenElement(16, "div");
                    builder2.AddContent(17, GetLabel(subProp));
                    builder2.CloseElement();
                    if (GetDescription(subProp) is string desc)
                    {
                        builder2.OpenElement(18, "div");
                        builder2.AddAttribute(19, "style", "font-size: 12px; color: rgba(0,0,0,0.45); font-weight: normal; margin-top: 2px;");
                        builder2.AddContent(20, desc);
                        builder2.CloseElement();
                    }
                    builder2.CloseElement();
                }));
                __builder.AddAttribute(21, "ChildContent", (RenderFragment)(builder2 =>
                {
                    // The rendered value is passed as parent and prop as owner, so SetNestedValue
                    // can store a struct's edited box back into Configuration.
                    builder2.AddContent(22, RenderNestedField(value, subProp, prop));
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        };
    }

    /// <summary>
    /// Mirrors RenderField's scalar editors, but each one writes through SetNestedValue into the
    /// parent captured at render time. The value is still read when the fragment renders.
    /// </summary>
    private RenderFragment RenderNestedField(object parent, PropertyInfo prop, PropertyInfo owner)
    {
        return __builder =>
        {
            var value = prop.GetValue(parent);
            var type = prop.PropertyType;
            var actualType = Nullable.GetUnderlyingType(type) ?? type;

            // As at the top level, a get-only simple value has no setter, so it is shown as text.
            if (!prop.CanWrite && IsSimpleType(actualType))
            {
                __builder.OpenElement(28, "span");
                __builder.AddAttribute(29, "style", "color: rgba(0,0,0,0.45); font-style: italic;");
                __builder.AddContent(30, value?.ToString() ?? "null");
                __builder.CloseElement();
                return;
            }

            if (actualType == typeof(bool))
            {
                __builder.OpenComponent<AntDesign.Switch>(0);
                __builder.AddComponentParameter(1, "Checked", (bool)(value ?? false));
                __builder.AddComponentParameter(2, "CheckedChanged", EventCallback.Factory.Create<bool>(this, (bool v) => SetNestedValue(parent, prop, v, owner)));
                __builder.CloseComponent();
                return;
            }

            if (actualType == typeof(int))
            {
                __builder.OpenComponent<AntDesign.InputNumber<int>>(3);
                __builder.AddComponentParameter(4, "Value", (int)(value ?? 0));
                __builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<int>(this, (int v) => SetNestedValue(parent, prop, v, owner)));
                __builder.CloseComponent();
                return;
            }

            if (actualType == typeof(long))
            {
                __builder.OpenComponent<AntDesign.InputNumber<long>>(6);
                __builder.AddComponentParameter(7, "Value", (long)(value ?? 0L));
                __builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<long>(this, (long v) => SetNestedValue(parent, prop, v, owner)));
                __builder.CloseComponent();
                return;
            }

            if (actualType == typeof(float))
            {
                __builder.OpenComponent<AntDesign.InputNumber<float>>(9);
                __builder.AddComponentParameter(10, "Value", (float)(value ?? 0f));
                __builder.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<float>(this, (float v) => SetNestedValue(parent, prop, v, owner)));
                __builder.AddComponentParameter(12, "Step", 0.1f);
                __builder.CloseComponent();
                return;
            }

            if (actualType == typeof(double))
            {
                __builder.OpenComponent<AntDesign.InputNumber<double>>(13);
                __builder.AddComponentParameter(14, "Value", (double)(value ?? 0.0));
                __builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<double>(this, (double v) => SetNestedValue(parent, prop, v, owner)));
                __builder.AddComponentParameter(16, "Step", 0.1);
                __builder.CloseComponent();
                return;
            }

            if (actualType == typeof(string))
            {
                var stringValue = value?.ToString() ?? "";
                // Same rule as at the top level: over 100 characters or any newline selects the
                // multi-line editor.
                if (stringValue.Length > 100 || stringValue.Contains('\n'))
                {
                    __builder.OpenComponent<AntDesign.TextArea>(17);
                    __builder.AddComponentParameter(18, "Value", stringValue);
                    __builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => SetNestedValue(parent, prop, v, owner)));
                    __builder.AddComponentParameter(20, "AutoSize", true);
                    __builder.AddComponentParameter(21, "MinRows", 3u);
                    __builder.CloseComponent();
                    return;
                }
                __builder.OpenComponent<AntDesign.Input<string>>(22);
                __builder.AddComponentParameter(23, "Value", stringValue);
                __builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => SetNestedValue(parent, prop, v, owner)));
                __builder.CloseComponent();
                return;
            }

            // Besides unsupported simple types such as decimal, this fallback also shows nested
            // collections and objects, using their ToString text.
            __builder.OpenElement(25, "span");
            __builder.AddAttribute(26, "style", "color: rgba(0,0,0,0.45); font-style: italic;");
            __builder.AddContent(27, value?.ToString() ?? "null");
            __builder.CloseElement();
        };
    }
}
