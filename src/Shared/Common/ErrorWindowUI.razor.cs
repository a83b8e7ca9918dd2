/*
 * Shows an exception in a centered modal that is visible whenever Value is non-null, and reports a
 * close back to the parent as a null ValueChanged. Before each render, OnParametersSet flattens
 * Value and its InnerException links into a list. RenderContent uses that list to choose between a
 * tab per exception and a single error card. The selected tab is held locally and goes back to the
 * outermost exception whenever a non-null Value arrives. With no Value, the modal body shows an
 * Empty placeholder instead.
 */
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using OneOf;

namespace Belvirex.Components.Shared.Common;

public class ErrorWindowUI : ComponentBase
{
    [Parameter] public Exception Value { get; set; }
    [Parameter] public EventCallback<Exception> ValueChanged { get; set; }
    [Parameter] public string Title { get; set; } = "操作失败喵！";

    /// <summary>
    /// Holds Value first, then each successive InnerException, so index 0 is the outermost
    /// exception. It is rebuilt in OnParametersSet and read by RenderContent and RenderTabs.
    /// </summary>
    private readonly List<Exception> chain = new();
    /// <summary>
    /// Holds the string form of an index into chain, matching the Key given to each TabPane in
    /// RenderTabs.
    /// </summary>
    private string activeKey = "0";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Modal>(0);
        builder.AddComponentParameter(1, "Visible", Value != null);
        // Maps the modal's bool visibility back to the Exception binding. Hiding sends null so the
        // parent clears its value; showing echoes the current Value.
        builder.AddComponentParameter(2, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, visible => ValueChanged.InvokeAsync(visible ? Value : null)));
        builder.AddComponentParameter(3, "WrapClassName", "modal-top");
        // Width is a OneOf parameter, so the cast picks the double (pixel) case explicitly.
        builder.AddComponentParameter(4, "Width", (OneOf<string, double>)800d);
        builder.AddComponentParameter(5, "Centered", true);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "max-height: 500px; overflow-y: auto;");
        if (Value != null)
        {
            // Tabs appear only when at least one inner exception exists. For example, an exception
            // wrapping one inner exception gives a chain count of 2 and therefore two tabs.
            if (chain.Count > 1)
            {
                builder.OpenComponent<Tabs>(9);
                builder.AddComponentParameter(10, "ActiveKey", activeKey);
                builder.AddComponentParameter(11, "ActiveKeyChanged", EventCallback.Factory.Create<string>(this, OnTabChanged));
                builder.AddComponentParameter(12, "Size", TabSize.Small);
                builder.AddAttribute(13, "ChildContent", (RenderFragment)RenderTabs);
                builder.CloseComponent();
            }
            else
            {
                RenderErrorCard(builder, Value);
            }
        }
        else
        {
            builder.OpenComponent<Empty>(53);
            builder.AddComponentParameter(54, "Description", (OneOf<string, bool?>)"组件参数缺失！");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        for (var i = 0; i < chain.Count; i++)
        {
            var exception = chain[i];
            // The for-loop variable i is shared across iterations, so it is copied into a local
            // for the lambdas below to capture. Otherwise every tab would see the final value of
            // i.
            var index = i;
            builder.OpenComponent<TabPane>(14);
            builder.AddComponentParameter(15, "Key", index.ToString());
            // The first tab gets the fixed main-exception label; later tabs are numbered by depth,
            // so chain[2] is labelled with 2.
            builder.AddAttribute(16, "TabTemplate", (RenderFragment)(tab => tab.AddContent(17, index == 0 ? "异常" : $"内部异常 {index}")));
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(pane => RenderErrorCard(pane, exception)));
            builder.CloseComponent();
        }
    }

    private void RenderErrorCard(RenderTreeBuilder builder, Exception exception)
    {
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "style", "padding: 16px; border: 1px solid #ffccc7; background: #fff1f0; border-radius: 8px;");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "style", "font-weight: bold; color: #ff4d4f; font-size: 16px; margin-bottom: 8px;");
        builder.OpenComponent<Icon>(23);
        builder.AddComponentParameter(24, "Type", "warning");
        builder.CloseComponent();
        builder.AddContent(25, " ");
        // Every card repeats the same Title, whichever exception in the chain it shows.
        builder.AddContent(26, Title);
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "style", "margin-bottom: 8px; font-weight: 500;");
        builder.AddMarkupContent(30, "错误信息：");
        builder.AddContent(31, exception.Message);
        builder.CloseElement();

        builder.OpenElement(33, "pre");
        builder.AddAttribute(34, "style", "max-height: 300px; overflow-y: auto; font-size: 11px; background: rgba(0,0,0,0.05); padding: 8px; border-radius: 4px; white-space: pre-wrap; margin-top: 8px;");
        builder.AddContent(35, exception.StackTrace);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void OnTabChanged(string key)
    {
        // Only the key is stored here. The EventCallback was created against this component, so it
        // re-renders after the handler runs.
        activeKey = key;
    }

    protected override void OnParametersSet()
    {
        if (Value != null)
        {
            // The chain is rebuilt on every parameter update that carries a non-null Value, even
            // an unchanged one. Any parent re-render therefore also resets the selected tab below.
            chain.Clear();
            var current = Value;
            while (current != null)
            {
                chain.Add(current);
                current = current.InnerException;
            }
            activeKey = "0"; // Reset to the main exception when a new Value comes in
        }
        else
        {
            chain.Clear();
        }
    }

}
