/*
 * Shows a nested tree of folders of module IDs, with a single root folder, and lets the user
 * select a module or, unless read-only, reorganise the tree. RenderFolder recurses through each
 * folder's subfolders and resolves its module IDs to types through the injected ModuleSystem, and
 * RenderModule draws each resolved type. Drag and drop is built from plain mousedown, mouseenter
 * and mouseup handlers that share the drag-state fields, rather than from HTML drag events. Every
 * structural edit (move, create, rename, delete) changes the shared StringFolder objects in place
 * and then calls ModuleSystem.SaveModuleFolder.
 */
using Belvirex.Framework;
using AntDesign;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace Belvirex.Components.Shared.Modules
{
    public class ModuleFolderUI : ComponentBase
    {
        /// <summary>
        /// Root of the displayed tree; it must be set before the first render because
        /// BuildRenderTree dereferences it without a null check. Because the root is rendered with
        /// a null parent, it can never be dragged, renamed or deleted.
        /// </summary>
        [Parameter]
        public StringFolder? Context { get; set; }

        /// <summary>
        /// When true, folders get no action buttons, mousedown never starts a drag and hover is not
        /// tracked, but clicking a module still raises OnModuleSelected.
        /// </summary>
        [Parameter]
        public bool IsReadOnly { get; set; } = false;

        /// <summary>
        /// Module IDs for which this returns false are hidden, and a null filter shows every ID;
        /// hidden IDs stay in their folder's Strings and still move with it.
        /// </summary>
        [Parameter]
        public Func<string, bool>? ModuleFilter { get; set; }

        /// <summary>
        /// Raised with the resolved module Type when a module row is clicked.
        /// </summary>
        [Parameter]
        public EventCallback<Type> OnModuleSelected { get; set; }

        /// <summary>
        /// Used in both directions, ID to Type for display and Type to ID for moves, and to persist
        /// the folder tree after each edit.
        /// </summary>
        [Inject]
        private ModuleSystem ModuleSystem { get; set; } = null!;

        // --- 拖拽状态管理 ---
        private object? draggingData;
        /// <summary>
        /// Folder that the dragged item (draggingData, a StringFolder or a module Type) is removed
        /// from on a drop; it is never null while a drag is active because OnStartDrag refuses a
        /// null parent.
        /// </summary>
        private StringFolder? draggingParent;
        /// <summary>
        /// Last folder entered during the current drag; it only drives the drop-target highlight,
        /// while the actual drop target comes from whichever folder receives the mouseup.
        /// </summary>
        private StringFolder? hoveringFolder;
        /// <summary>
        /// Two-way bound to the rename input, preloaded with the folder's current name by
        /// OnStartRename.
        /// </summary>
        private string renamingName = "";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "module-tree-container");
            // Clears the drag state on any mouse release inside the container; a folder title's
            // own mouseup runs first as the event bubbles, so a valid drop is handled before this
            // reset.
            builder.AddAttribute(2, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, OnGlobalMouseUp));

            builder.OpenComponent<Tree<object>>(3);
            builder.AddComponentParameter(4, "BlockNode", true);
            builder.AddComponentParameter(5, "Selectable", true);
            // Uses the same hash-code key that RenderFolder gives the root node, so the root
            // starts expanded.
            builder.AddComponentParameter(6, "DefaultExpandedKeys", new string[] { Context!.GetHashCode().ToString() });
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.AddContent(8, RenderFolder(Context!, null));
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(9, "\r\n\r\n    ");

            builder.OpenComponent<Modal>(10);
            builder.AddComponentParameter(11, "Title", "重命名");
            builder.AddComponentParameter(12, "OnOk", EventCallback.Factory.Create<MouseEventArgs>(this, OnConfirmRename));
            // Cancel only hides the modal; editingFolder and renamingName keep their values until
            // the next OnStartRename overwrites them.
            builder.AddComponentParameter(13, "OnCancel", EventCallback.Factory.Create<MouseEventArgs>(this, () => { renameVisible = false; }));
            builder.AddComponentParameter(14, "Visible", renameVisible);
            builder.AddComponentParameter(15, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => { renameVisible = value; }));
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(builder2 =>
            {
                builder2.OpenComponent<Input<string>>(17);
                builder2.AddComponentParameter(18, "Value", renamingName);
                builder2.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { renamingName = value; }));
                // ValueExpression accompanies Value and ValueChanged so the input is treated as a
                // bound field.
                builder2.AddComponentParameter(20, "ValueExpression", (Expression<Func<string>>)(() => renamingName));
                builder2.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();

            builder.AddMarkupContent(21, "\r\n\r\n");
            // Inline styles for the classes set in the title templates: node-dragging marks the
            // item being dragged, node-drop-target the hovered folder, and node-actions keeps the
            // buttons invisible until the row is hovered.
            builder.AddMarkupContent(22, "<style>\r\n    .node-item {\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 8px;\r\n        width: 100%;\r\n        padding-bottom: 4px;\r\n        border-radius: 4px;\r\n        transition: all 0.2s;\r\n        user-select: none;\r\n    }\r\n\r\n    .node-item-editable {\r\n        cursor: grab;\r\n    }\r\n\r\n    .node-item-editable:active {\r\n        cursor: grabbing;\r\n    }\r\n\r\n    .node-dragging {\r\n        opacity: 0.5;\r\n        background: #e6f7ff;\r\n        border: 1px dashed #1890ff;\r\n    }\r\n\r\n    .node-drop-target {\r\n        background: #f6ffed;\r\n        border: 1px solid #52c41a;\r\n    }\r\n\r\n    .node-actions {\r\n        opacity: 0;\r\n        transition: opacity 0.2s;\r\n    }\r\n\r\n    .node-item:hover .node-actions {\r\n        opacity: 1;\r\n    }\r\n</style>");
        }

        /// <summary>
        /// Returns a fragment rather than rendering directly so it can call itself for each
        /// subfolder, passing the current folder as the parent that drag and delete operations
        /// need.
        /// </summary>
        private RenderFragment RenderFolder(StringFolder folder, StringFolder? parent)
        {
            return builder =>
            {
                builder.OpenComponent<TreeNode<object>>(0);
                builder.AddComponentParameter(1, "Expanded", true);
                builder.AddComponentParameter(2, "Key", folder.GetHashCode().ToString());
                builder.AddComponentParameter(3, "DataItem", folder);
                builder.AddComponentParameter(4, "Selectable", false);

                builder.AddAttribute(5, "TitleTemplate", (RenderFragment)(builder2 =>
                {
                    // Evaluated inside the template, so each re-render after a mouse event
                    // reflects the current drag state.
                    bool isDragging = IsDragging(folder);
                    bool isHover = IsDropTarget(folder);
                    builder2.OpenElement(6, "div");
                    builder2.AddAttribute(7, "class", $"node-item {(IsReadOnly ? "" : "node-item-editable")} {(isDragging ? "node-dragging" : "")} {(isHover ? "node-drop-target" : "")}");
                    builder2.AddAttribute(8, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStartDrag(folder, parent)));
                    // Only folder titles register mouseup, so releasing over a module row never
                    // performs a drop.
                    builder2.AddAttribute(9, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnEndDrag(folder)));
                    builder2.AddAttribute(10, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnMouseEnter(folder)));

                    builder2.OpenComponent<Flex>(11);
                    builder2.AddComponentParameter(12, "Justify", (OneOf.OneOf<FlexJustify, string>)FlexJustify.SpaceBetween);
                    builder2.AddComponentParameter(13, "Align", (OneOf.OneOf<FlexAlign, string>)FlexAlign.Center);
                    builder2.AddComponentParameter(14, "Style", "width: 100%;");

                    builder2.AddAttribute(15, "ChildContent", (RenderFragment)(builder3 =>
                    {
                        builder3.OpenComponent<Space>(16);
                        builder3.AddComponentParameter(17, "Size", (OneOf.OneOf<SpaceSize, string, (string, string)>)SpaceSize.Small);

                        builder3.AddAttribute(18, "ChildContent", (RenderFragment)(builder4 =>
                        {
                            builder4.OpenComponent<SpaceItem>(21);
                            builder4.AddAttribute(22, "ChildContent", (RenderFragment)(builder5 =>
                            {
                                builder5.OpenComponent<Icon>(23);
                                builder5.AddComponentParameter(24, "Type", "folder");
                                builder5.CloseComponent();
                            }));
                            builder4.CloseComponent();

                            builder4.AddContent(25, "\r\n                            ");

                            builder4.OpenComponent<SpaceItem>(26);
                            builder4.AddAttribute(27, "ChildContent", (RenderFragment)(builder5 =>
                            {
                                builder5.OpenComponent<Text>(28);
                                builder5.AddComponentParameter(29, "Strong", true);
                                builder5.AddAttribute(30, "ChildContent", (RenderFragment)(builder6 =>
                                {
                                    builder6.AddContent(31, folder.Name);
                                }));
                                builder5.CloseComponent();
                            }));
                            builder4.CloseComponent();
                        }));
                        builder3.CloseComponent();


                        if (!IsReadOnly)
                        {
                            builder3.OpenElement(17, "div");
                            builder3.AddAttribute(18, "class", "node-actions");

                            // Stops button presses from bubbling to the title's mousedown and
                            // mouseup handlers, so clicking an action does not start a drag or
                            // count as a drop.
                            builder3.AddEventStopPropagationAttribute(19, "onmousedown", true);
                            builder3.AddEventStopPropagationAttribute(20, "onmouseup", true);

                            builder3.OpenComponent<Space>(21);
                            builder3.AddComponentParameter(22, "Size", (OneOf.OneOf<SpaceSize, string, (string, string)>)SpaceSize.Small);

                            builder3.AddAttribute(23, "ChildContent", (RenderFragment)(builder4 =>
                            {
                                builder4.OpenComponent<SpaceItem>(26);
                                builder4.AddAttribute(27, "ChildContent", (RenderFragment)(builder5 =>
                                {
                                    builder5.OpenComponent<Button>(28);
                                    builder5.AddComponentParameter(29, "Icon", IconType.Outline.Plus);
                                    builder5.AddComponentParameter(30, "Size", ButtonSize.Small);
                                    builder5.AddComponentParameter(31, "Type", ButtonType.Link);
                                    builder5.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCreateSub(folder)));
                                    builder5.CloseComponent();


                                }));
                                builder4.CloseComponent();

                                // Rename and delete are offered only below the root, since
                                // deleting a folder needs a parent to receive its contents.
                                if (parent != null)
                                {
                                    builder4.OpenComponent<SpaceItem>(33);
                                    builder4.AddAttribute(34, "ChildContent", (RenderFragment)(builder5 =>
                                    {
                                        builder5.OpenComponent<Button>(35);
                                        builder5.AddComponentParameter(36, "Icon", IconType.Outline.Edit);
                                        builder5.AddComponentParameter(37, "Size", ButtonSize.Small);
                                        builder5.AddComponentParameter(38, "Type", ButtonType.Link);
                                        builder5.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStartRename(folder)));
                                        builder5.CloseComponent();


                                    }));
                                    builder4.CloseComponent();


                                    builder4.AddContent(40, "\r\n                                        ");

                                    builder4.OpenComponent<SpaceItem>(41);
                                    builder4.AddAttribute(42, "ChildContent", (RenderFragment)(builder5 =>
                                    {
                                        builder5.OpenComponent<Button>(43);
                                        builder5.AddComponentParameter(44, "Icon", IconType.Outline.Delete);
                                        builder5.AddComponentParameter(45, "Size", ButtonSize.Small);
                                        builder5.AddComponentParameter(46, "Type", ButtonType.Link);
                                        builder5.AddComponentParameter(47, "Danger", true);
                                        builder5.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDeleteFolder(folder, parent)));
                                        builder5.CloseComponent();


                                    }));
                                    builder4.CloseComponent();
                                }

                            }));

                            builder3.CloseComponent();
                            builder3.CloseElement();
                        }
                    }));
                    builder2.CloseComponent();

                    builder2.CloseElement();
                }));

                // Subfolders render before modules, each subfolder through a recursive
                // RenderFolder call with this folder as its parent.
                builder.AddAttribute(32, "ChildContent", (RenderFragment)(builder2 =>
                {
                    // Render subfolders
                    foreach (var sub in folder.Folders)
                    {
                        builder2.AddContent(33, RenderFolder(sub, folder));
                    }

                    // Render modules
                    foreach (var moduleId in folder.Strings)
                    {
                        if (ModuleFilter != null && !ModuleFilter(moduleId)) continue;

                        // IDs that ModuleSystem cannot resolve are skipped in the display but left
                        // in the folder.
                        var type = ModuleSystem.GetModule(moduleId);
                        if (type != null)
                        {
                            builder2.AddContent(34, RenderModule(type, folder));
                        }
                    }
                }));

                builder.CloseComponent();
            };
        }

        private RenderFragment RenderModule(Type type, StringFolder parent) => builder =>
        {
            var attr = type.GetCustomAttribute<ModuleAttribute>();
            // Display name prefers the ModuleAttribute name and falls back to the type name when
            // the attribute is absent or its Name is null.
            string moduleName = attr?.Name ?? type.Name;

            builder.OpenComponent<TreeNode<object>>(0);
            builder.AddComponentParameter(1, "DataItem", type);

            builder.AddAttribute(2, "TitleTemplate", (RenderFragment)(builder2 =>
            {
                builder2.OpenElement(7, "div");
                builder2.AddAttribute(8, "class", $"node-item {(IsReadOnly ? "" : "node-item-editable")} {(IsDragging(type) ? "node-dragging" : "")}");
                // The containing folder is passed as the parent, so modules are always draggable
                // unless read-only.
                builder2.AddAttribute(9, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStartDrag(type, parent)));
                builder2.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnModuleSelected.InvokeAsync(type)));
                // Keeps a module click from bubbling to enclosing elements, so the tree node does
                // not also handle it.
                builder2.AddEventStopPropagationAttribute(11, "onclick", true);

                builder2.OpenComponent<Icon>(12);
                builder2.AddComponentParameter(13, "Type", "build");
                builder2.CloseComponent();

                builder2.AddContent(14, "\r\n                    ");

                builder2.OpenComponent<Text>(15);
                builder2.AddAttribute(16, "ChildContent", (RenderFragment)(builder3 => builder3.AddContent(17, moduleName)));
                builder2.CloseComponent();

                builder2.CloseElement();
            }));
            // Keys the node by its Type so diffing matches module nodes across re-renders even
            // when their order changes.
            builder.SetKey(type);
            builder.CloseComponent();
        };

        /// <summary>
        /// Only records what is being dragged and where it came from; the EventCallback re-renders
        /// the component afterwards, which applies the node-dragging style.
        /// </summary>
        private void OnStartDrag(object data, StringFolder? parent)
        {
            if (IsReadOnly) return;
            if (parent == null) return;
            draggingData = data;
            draggingParent = parent;
        }

        /// <summary>
        /// Hovering the dragged folder itself is ignored, so it is never highlighted as its own
        /// target; leaving a folder does not clear the value, only entering another one replaces
        /// it.
        /// </summary>
        private void OnMouseEnter(StringFolder folder)
        {
            if (IsReadOnly) return;
            if (draggingData == null) return;
            if (draggingData == folder) return;
            hoveringFolder = folder;
        }

        /// <summary>
        /// Performs the drop on the folder under the released mouse, moving the dragged item from
        /// draggingParent into target.
        /// </summary>
        private void OnEndDrag(StringFolder target)
        {
            if (draggingData == null || draggingParent == null) return;
            // Dropping an item on itself, or a folder on one of its own sub-folders, does nothing,
            // and the drag state stays set until the container's mouseup clears it.
            if (target == draggingData || draggingData is StringFolder dragged && dragged.Holds(target)) return;

            // Dropping back onto the original parent still passes the guards, so the item is
            // removed and re-added to the same folder and the tree is saved again.
            if (draggingData is StringFolder draggedFolder)
            {
                draggingParent.Folders.Remove(draggedFolder);
                target.Folders.Add(draggedFolder);
            }
            else if (draggingData is Type moduleType)
            {
                // Folders store module IDs, not types, so the dragged Type is mapped back to its
                // ID before it is moved between the Strings collections.
                string modId = ModuleSystem.GetModuleID(moduleType);
                draggingParent.Strings.Remove(modId);
                target.Strings.Add(modId);
            }

            // The state is cleared before saving, so the highlight is gone by the time
            // StateHasChanged re-renders.
            CleanupDrag();
            ModuleSystem.SaveModuleFolder();
            StateHasChanged();
        }

        // 全局鼠标抬起取消拖拽
        private void OnGlobalMouseUp()
        {
            CleanupDrag();
        }

        /// <summary>
        /// Shared by a completed drop and by the container-wide release that ends any drag.
        /// </summary>
        private void CleanupDrag()
        {
            draggingData = null;
            draggingParent = null;
            hoveringFolder = null;
        }

        private bool IsDragging(object data) => draggingData == data;
        /// <summary>
        /// A folder shows as a drop target only while some drag is active, it is the last folder
        /// entered, and it is not the item being dragged.
        /// </summary>
        private bool IsDropTarget(StringFolder folder) => draggingData != null && hoveringFolder == folder && draggingData != folder;

        /// <summary>
        /// Adds a child folder under a fixed default name and saves; the user renames it afterwards
        /// through the edit button.
        /// </summary>
        private void OnCreateSub(StringFolder parent)
        {
            parent.Folders.Add(new StringFolder("未命名分类"));
            ModuleSystem.SaveModuleFolder();
        }

        /// <summary>
        /// Folder the open rename dialog applies to, set by OnStartRename and read by
        /// OnConfirmRename.
        /// </summary>
        private StringFolder? editingFolder;
        private bool renameVisible = false;

        private void OnStartRename(StringFolder folder)
        {
            editingFolder = folder;
            renamingName = folder.Name;
            renameVisible = true;
        }

        /// <summary>
        /// Empty or whitespace-only names are ignored without changing or saving anything, but the
        /// dialog closes in every case.
        /// </summary>
        private void OnConfirmRename()
        {
            if (editingFolder != null && !string.IsNullOrWhiteSpace(renamingName))
            {
                editingFolder.Name = renamingName;
                ModuleSystem.SaveModuleFolder();
            }
            renameVisible = false;
        }

        /// <summary>
        /// Moves the folder's contents up one level before removing it, so nothing is lost. For
        /// example, deleting B from a parent holding [A, B], where B holds subfolder C and ID "m",
        /// leaves the parent with A and C plus "m" in its Strings. IDs hidden by ModuleFilter are
        /// moved too, since the loop reads the raw Strings.
        /// </summary>
        private void OnDeleteFolder(StringFolder folder, StringFolder parent)
        {
            foreach (var sub in folder.Folders) parent.Folders.Add(sub);
            foreach (var mod in folder.Strings) parent.Strings.Add(mod);
            parent.Folders.Remove(folder);
            ModuleSystem.SaveModuleFolder();
        }
    }
}
