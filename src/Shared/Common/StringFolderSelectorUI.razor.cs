/*
 * Renders a StringFolder hierarchy as a checkable, draggable tree, with folders as branch nodes
 * and their strings as leaves. A recursive fragment built once in OnInitialized produces the
 * nodes. BuildRenderTree wraps that fragment in the tree with a title template that passes only
 * string titles through ItemTitleFilter. Checking changes the parent-supplied IsChecking set in
 * place and reports it through IsCheckingChanged. Dropping moves a folder or string between the
 * folders of Context directly.
 */
using System;
using System.Collections.Generic;
using Belvirex.Framework;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Belvirex.Components.Shared.Common
{
    public class StringFolderSelectorUI : ComponentBase
    {
        /// <summary>
        /// The root of the tree; it must be non-null because BuildRenderTree reads Context.Name,
        /// which is also the key expanded by default.
        /// </summary>
        [Parameter]
        public StringFolder Context { get; set; }

        /// <summary>
        /// The set of checked strings, supplied by the parent; OnCheck adds to and removes from
        /// this same instance, and leaf nodes read it for their Checked state.
        /// </summary>
        [Parameter]

        public HashSet<string> IsChecking { get; set; }

        [Parameter]
        public EventCallback<HashSet<string>> IsCheckingChanged { get; set; }

        /// <summary>
        /// Assigned in OnInitialized rather than at declaration because the lambda calls itself for
        /// each sub-folder, and a field initializer cannot reference the instance.
        /// </summary>
        RenderFragment<StringFolder> folderFragmentUI;

        /// <summary>
        /// Changes only the displayed text of string leaves; their Key, Title and DataItem keep the
        /// raw string. The default returns the title unchanged.
        /// </summary>
        [Parameter]
        public Func<string, string> ItemTitleFilter { get; set; } = title => title;

        [Parameter]
        public bool IsReadOnly { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Tree<object>>(0);
            builder.AddComponentParameter(1, "DefaultExpandedKeys", new[] { Context.Name });
            builder.AddComponentParameter(2, "BlockNode", true);
            builder.AddComponentParameter(3, "Checkable", true);
            builder.AddComponentParameter(4, "OnCheck", EventCallback.Factory.Create<TreeEventArgs<object>>(this, OnCheck));
            builder.AddComponentParameter(5, "Draggable", true);
            builder.AddComponentParameter(6, "OnDrop", EventCallback.Factory.Create<TreeEventArgs<object>>(this, OnDrop));
            RenderFragment<TreeNode<object>> titleTemplate = node => titleBuilder =>
            {
                titleBuilder.OpenComponent<AntDesign.Text>(8);
                RenderFragment titleContent = textBuilder =>
                {
                    // Folder titles are shown as they are; only string leaves pass through
                    // ItemTitleFilter.
                    textBuilder.AddContent(10, node.DataItem is StringFolder ? node.Title : ItemTitleFilter(node.Title));
                };
                titleBuilder.AddAttribute(9, "ChildContent", titleContent);
                titleBuilder.CloseComponent();
            };
            builder.AddAttribute(7, "TitleTemplate", titleTemplate);
            RenderFragment treeContent = contentBuilder =>
            {
                contentBuilder.AddContent(12, folderFragmentUI(Context));
            };
            builder.AddAttribute(11, "ChildContent", treeContent);
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            folderFragmentUI =
                (context) => __builder =>
                {
                    __builder.OpenComponent<TreeNode<object>>(13);
                    // Keys are the folder names and the strings themselves, so a name or string
                    // that appears twice in the tree gives two nodes the same key.
                    __builder.AddComponentParameter(14, "Key", context.Name);
                    __builder.AddComponentParameter(15, "Title", context.Name);
                    __builder.AddComponentParameter(16, "Expanded", true);
                    __builder.AddComponentParameter(17, "DataItem", context);
                    __builder.AddComponentParameter(18, "Disabled", IsReadOnly);
                    RenderFragment nodeContent = childBuilder =>
                    {
                        // Sub-folders are emitted before strings, so within each folder the
                        // branches are listed above the leaves.
                        foreach (var item in context.Folders)
                        {
                            childBuilder.AddContent(20, folderFragmentUI(item));
                        }
                        foreach (var item in context.Strings)
                        {
                            childBuilder.OpenComponent<TreeNode<object>>(21);
                            childBuilder.AddComponentParameter(22, "Key", item);
                            childBuilder.AddComponentParameter(23, "Title", item);
                            // Checked is recomputed from IsChecking on every render.
                            childBuilder.AddComponentParameter(24, "Checked", IsChecking.Contains(item));
                            childBuilder.AddComponentParameter(25, "DataItem", item);
                            childBuilder.CloseComponent();
                        }
                    };
                    __builder.AddAttribute(19, "ChildContent", nodeContent);
                    __builder.CloseComponent();
                };
        }

        void OnDrop(TreeEventArgs<object> args)
        {
            if (IsReadOnly) return; // 只读模式下禁止拖动

            // Dropping onto a string leaf does nothing; only folder targets accept drops.
            if (args.TargetNode.DataItem is not StringFolder targetFolder) return; // 目标节点不是文件夹，则直接退出
            // The root node has no parent folder, so it cannot be moved.
            if (args.Node.GetParentNode()?.DataItem is not StringFolder originalFolder) return; // 原节点没有父节点，则直接退出 

            if (args.Node.DataItem is StringFolder folder)
            {
                // A folder dropped onto itself or one of its own sub-folders would become its own
                // descendant.
                if (folder.Holds(targetFolder)) return;
                // The item is removed from its old parent before it is added to the target, so it
                // sits in one folder's list. Example: dragging string "a" from folder X onto
                // folder Y removes it from X.Strings and adds it to Y.Strings.
                originalFolder.Folders.Remove(folder);
                targetFolder.Folders.Add(folder);
            }
            else if (args.Node.DataItem is string str)
            {
                originalFolder.Strings.Remove(str);
                targetFolder.Strings.Add(str);
            }
        }

        void OnCheck(TreeEventArgs<object> args)
        {
            if (args.Node.DataItem is StringFolder folder)
            {
                if (args.Node.Checked)
                {
                    // Enumerating the folder yields the strings it holds, so checking a folder
                    // adds all of them at once and unchecking removes them.
                    foreach (var item in folder)
                    {
                        IsChecking.Add(item);
                    }
                }
                else
                {
                    foreach (var item in folder)
                    {
                        IsChecking.Remove(item);
                    }
                }
            }
            else if (args.Node.DataItem is string str)
            {
                if (args.Node.Checked)
                {
                    IsChecking.Add(str);
                }
                else
                {
                    IsChecking.Remove(str);
                }
            }

            // Passes the same set instance that was just changed, not a copy.
            IsCheckingChanged.InvokeAsync(IsChecking);
        }
    }
}
