/*
 * Shows a modal with a single-choice dropdown of Options and reports the result through
 * OnFinished. Picking an item only records it in selected. OK sends that value, and Cancel sends
 * null.
 */
using System;
using System.Collections.Generic;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Belvirex.Components.Shared.Common
{
    public class StringSelectorUI : ComponentBase
    {
        /// <summary>
        /// The last value picked. It is not cleared between openings, so pressing OK without a new
        /// pick sends the previous choice, or null if nothing was ever picked.
        /// </summary>
        private string selected;

        [Parameter]
        public IEnumerable<string> Options { get; set; }

        [Parameter]
        public bool Visible { get; set; }

        [Parameter]
        public EventCallback<string> OnFinished { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Modal>(0);
            builder.AddComponentParameter(1, "OnOk", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirm));
            builder.AddComponentParameter(2, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddComponentParameter(3, "Visible", Visible);
            RenderFragment modalContent = modalBuilder =>
            {
                modalBuilder.OpenComponent<SimpleSelect>(5);
                modalBuilder.AddComponentParameter(6, "Mode", SelectMode.Default);
                modalBuilder.AddComponentParameter(7, "Style", "width:100%;");
                modalBuilder.AddComponentParameter(8, "OnSelectedItemChanged", EventCallback.Factory.Create<string>(this, OnSelected));
                RenderFragment selectContent = selectBuilder =>
                {
                    foreach (var option in Options)
                    {
                        selectBuilder.OpenComponent<SimpleSelectOption>(10);
                        selectBuilder.AddComponentParameter(11, "Value", option);
                        selectBuilder.CloseComponent();
                    }
                };
                modalBuilder.AddAttribute(9, "ChildContent", selectContent);
                modalBuilder.CloseComponent();
            };
            builder.AddAttribute(4, "ChildContent", modalContent);
            builder.CloseComponent();
        }

        private void OnSelected(string value)
        {
            selected = value;
        }

        private void OnConfirm()
        {
            OnFinished.InvokeAsync(selected);
        }

        private void OnCancel()
        {
            // Null tells the parent that the dialog was cancelled.
            OnFinished.InvokeAsync(null);
        }
    }
}
