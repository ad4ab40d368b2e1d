/*
 * Fills a component registry with design-time settings for the Radzen.Blazor components, all
 * inside one Register call that nests callbacks from assembly to namespace to component to
 * property. Each entry either hides a component by name or adds it with some mix of default
 * markup, a renderer type, an interactive selector, picker-backed properties, container properties
 * and child collections. Child item types are usually hidden on their own and then named as
 * collection or nested types on a parent's property, so they show up only through that parent.
 * Several string arrays built inside the namespace callback feed both hide loops and property
 * callbacks, so each name in them is used in more than one place.
 */
using System.Linq;

namespace Radzen.Design
{
    /// <summary>
    /// Holds no fields, so all its work comes from the registry passed to Register.
    /// </summary>
    public class RadzenRegistry : ICustomComponentRegistry
    {
        /// <summary>
        /// Nothing here checks what the registry already holds, so a second call adds the same
        /// Radzen.Blazor entries again.
        /// </summary>
        public void Register(ComponentRegistry registry)
        {
            // The assembly is given by its simple name; everything below runs inside this one
            // callback, so these settings apply only to that assembly.
            registry.AddAssembly("Radzen.Blazor", assembly =>
            {
                // Whole namespaces are hidden here instead of component by component;
                // "Radzen.Blazor" below is the only namespace that gets per-component settings.
                assembly.HideNamespace("Radzen.Blazor.Rendering");
                assembly.HideNamespace("Radzen");

                // Every later HideComponent and AddComponent call goes through this radzen
                // parameter. Component names are short type names, with generic ones written with
                // their type parameter, as in "RadzenDataList<TItem>". Type names passed to
                // CollectionOf and WithNestedProperty carry the full "Radzen.Blazor." prefix.
                assembly.AddNamespace("Radzen.Blazor", radzen =>
                {
                    // The default markup gives the label some text. RadzenText, RadzenTable and
                    // RadzenHeading use the same TextRenderer.
                    radzen.AddComponent("RadzenLabel", component =>
                    {
                        component.WithSource("<RadzenLabel Text=\"Label\" />").WithRenderer<TextRenderer>();
                    });

                    radzen.AddComponent("RadzenText", component =>
                    {
                        component.WithSource("<RadzenText Text=\"Text\" />").WithRenderer<TextRenderer>();
                    });

                    radzen.AddComponent("RadzenTable", component =>
                    {
                        // The sample builds a two-column table with one header row and two body
                        // rows. Its cells are numbered 1 to 4.
                        component.WithSource("<RadzenTable>\n    <RadzenTableHeader>\n        <RadzenTableHeaderRow>\n            <RadzenTableHeaderCell>Header 1</RadzenTableHeaderCell>\n            <RadzenTableHeaderCell>Header 2</RadzenTableHeaderCell>\n        </RadzenTableHeaderRow>\n    </RadzenTableHeader>\n    <RadzenTableBody>\n        <RadzenTableRow>\n            <RadzenTableCell>Cell 1</RadzenTableCell>\n            <RadzenTableCell>Cell 2</RadzenTableCell>\n        </RadzenTableRow>\n        <RadzenTableRow>\n            <RadzenTableCell>Cell 3</RadzenTableCell>\n            <RadzenTableCell>Cell 4</RadzenTableCell>\n        </RadzenTableRow>\n    </RadzenTableBody>\n</RadzenTable>").WithRenderer<TextRenderer>();
                    });

                    radzen.AddComponent("RadzenContentContainer", component =>
                    {
                        // The sample has a Name of main and @Body as its content, a Razor layout
                        // placeholder, instead of fixed text. No renderer is set.
                        component.WithSource("<RadzenContentContainer Name=\"main\">@Body</RadzenContentContainer>");
                    });

                    radzen.AddComponent("RadzenContent", component =>
                    {
                        // ChildContent is marked as a container. RadzenBody, RadzenSidebar,
                        // RadzenCard, RadzenFieldset, RadzenPanel and RadzenFormField do the same.
                        component.WithProperty("ChildContent", property => property.Container());
                    });

                    radzen.AddComponent("RadzenBody", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Container());
                    });

                    // The row type is hidden and never named in a collection, so only its list,
                    // with DataListRenderer, is configured.
                    radzen.HideComponent("RadzenDataListRow<TItem>");

                    radzen.AddComponent("RadzenDataList<TItem>", component =>
                    {
                        component.WithRenderer<DataListRenderer>();
                    });

                    radzen.HideComponent("RadzenDataGridFilterMenu<TItem>");

                    radzen.AddComponent("RadzenDataGridColumn<TItem>", component =>
                    {
                        // The three property-path parameters get type-argument lists from TItem.
                        // Columns names this column's own type, so columns can hold further
                        // columns, with Title as the member argument. Hide() then hides the column
                        // like the grid's other parts; it stays reachable through RadzenDataGrid's
                        // Columns.
                        component
                            .WithProperty("Property", property => property.WithTypeArgumentList("TItem")).WithProperty("SortProperty", property => property.WithTypeArgumentList("TItem")).WithProperty("FilterProperty", property => property.WithTypeArgumentList("TItem"))
                            .WithProperty("Columns", property => property.CollectionOf("Radzen.Blazor.RadzenDataGridColumn<TItem>", "Title"))
                            .Hide();
                    });

                    // Cells, header and footer cells, group rows, group footer rows and data rows
                    // are all hidden. Only the grid and its column type get settings.
                    radzen.HideComponent("RadzenDataGridCell<TItem>");
                    radzen.HideComponent("RadzenDataGridHeaderCell<TItem>");
                    radzen.HideComponent("RadzenDataGridFooterCell<TItem>");
                    radzen.HideComponent("RadzenDataGridGroupRow<TItem>");
                    radzen.HideComponent("RadzenDataGridGroupFooterRow<TItem>");
                    radzen.HideComponent("RadzenDataGridRow<TItem>");

                    radzen.AddComponent("RadzenDataGrid<TItem>", component =>
                    {
                        // Columns uses the same item type and member as the nested Columns on the
                        // column itself.
                        component.WithRenderer<DataGridRenderer>().WithProperty("Columns", property => property.CollectionOf("Radzen.Blazor.RadzenDataGridColumn<TItem>", "Title"));
                    });

                    // The item type is hidden here and reappears as the Items collection type of
                    // RadzenTimeline, keyed on Text.
                    radzen.HideComponent("RadzenTimelineItem");

                    radzen.AddComponent("RadzenTimeline", component =>
                    {
                        component.WithRenderer<TimeLineRenderer>().WithProperty("Items", property => property.CollectionOf("Radzen.Blazor.RadzenTimelineItem", "Text"));
                    });

                    radzen.AddComponent("RadzenTabsItem", component =>
                    {
                        // Hide() is chained after the property settings, so the tab item is both
                        // configured and hidden. ChildContent is a container and Icon gets the
                        // icon picker.
                        component.WithProperty("ChildContent", property => property.Container()).WithProperty("Icon", property => property.WithIconPicker()).Hide();
                    });

                    radzen.AddComponent("RadzenTabs", component =>
                    {
                        // Interactive takes a CSS selector, here anchors with role=tab;
                        // RadzenAccordion uses the same one. PersistIn ties SelectedIndex to the
                        // name selectedIndex, while RadzenSteps passes _selectedIndex, so this
                        // name is chosen per component.
                        component.WithSource("<RadzenTabs>\n    <Tabs>\n        <RadzenTabsItem Text=\"Tab 1\"></RadzenTabsItem>\n    </Tabs>\n</RadzenTabs>").Interactive("a[role=tab]").WithProperty("Tabs", property => property.CollectionOf("Radzen.Blazor.RadzenTabsItem", "Text")).WithProperty("SelectedIndex", property => property.PersistIn("selectedIndex"));
                    });

                    // Neither of these two components is named in any collection or nested
                    // property here.
                    radzen.HideComponent("RadzenNotificationMessage");
                    radzen.HideComponent("RadzenMenuItemWrapper");

                    radzen.AddComponent("RadzenMenuItem", component =>
                    {
                        // ChildContent gets the alias Items and lists the menu item's own type, so
                        // items nest inside items. Icon and Path get the icon and path pickers,
                        // and the item is hidden.
                        component
                            .WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenMenuItem", "Text"))
                            .WithProperty("Icon", property => property.WithIconPicker())
                            .WithProperty("Path", property => property.WithPathPicker())
                            .Hide();
                    });

                    radzen.AddComponent("RadzenMenu", component =>
                    {
                        // The root menu uses the same alias and item type as RadzenMenuItem. Its
                        // sample holds a single "Item 1".
                        component.WithSource("<RadzenMenu>\n    <RadzenMenuItem Text=\"Item 1\"></RadzenMenuItem>\n</RadzenMenu>").WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenMenuItem", "Text"));
                    });

                    radzen.AddComponent("RadzenPanelMenuItem", component =>
                    {
                        // This follows the same pattern as RadzenMenuItem: self-nesting Items,
                        // icon and path pickers, then hidden.
                        component
                            .WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenPanelMenuItem", "Text"))
                            .WithProperty("Icon", property => property.WithIconPicker())
                            .WithProperty("Path", property => property.WithPathPicker())
                            .Hide();
                    });

                    radzen.AddComponent("RadzenPanelMenu", component =>
                    {
                        // Unlike RadzenMenu, the panel menu itself also gets an icon picker.
                        component.WithSource("<RadzenPanelMenu>\n    <RadzenPanelMenuItem Text=\"Item 1\"></RadzenPanelMenuItem>\n</RadzenPanelMenu>").WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenPanelMenuItem", "Text")).WithProperty("Icon", property => property.WithIconPicker());
                    });

                    radzen.AddComponent("RadzenProfileMenuItem", component =>
                    {
                        // No ChildContent collection is set here, so unlike menu and panel menu
                        // items, profile menu items are not declared to nest.
                        component.WithProperty("Icon", property => property.WithIconPicker()).WithProperty("Path", property => property.WithPathPicker()).Hide();
                    });

                    radzen.AddComponent("RadzenProfileMenu", component =>
                    {
                        // The profile menu has no default source, only the Items alias over its
                        // item type.
                        component.WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenProfileMenuItem", "Text"));
                    });

                    radzen.AddComponent("RadzenSidebarToggle", component =>
                    {
                        component.WithProperty("Icon", property => property.WithIconPicker());
                    });

                    radzen.AddComponent("RadzenSidebar", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Container());
                    });

                    radzen.AddComponent("RadzenBadge", component =>
                    {
                        // The badge gets only default markup with placeholder text.
                        component.WithSource("<RadzenBadge Text=\"Text\"></RadzenBadge>");
                    });

                    // The marker type is hidden and reached through the map's Markers collection.
                    radzen.HideComponent("RadzenGoogleMapMarker");

                    radzen.AddComponent("RadzenGoogleMap", component =>
                    {
                        // Null is passed as the member argument here. Splitter panes, carousel
                        // items, HTML editor tools, gauge children, scheduler views and chart
                        // series do the same.
                        component.WithProperty("Markers", property => property.CollectionOf("Radzen.Blazor.RadzenGoogleMapMarker", null));
                    });

                    // RadzenHtml is hidden and not named in any parent's collection.
                    radzen.HideComponent("RadzenHtml");

                    radzen.AddComponent("RadzenHeading", component =>
                    {
                        component.WithSource("<RadzenHeading Text=\"Text\"></RadzenHeading>").WithRenderer<TextRenderer>();
                    });

                    radzen.AddComponent("RadzenIcon", component =>
                    {
                        // The sample sets the Icon attribute to the same property that gets the
                        // icon picker.
                        component.WithSource("<RadzenIcon Icon=\"image\"></RadzenIcon>").WithProperty("Icon", property => property.WithIconPicker());
                    });

                    radzen.AddComponent("RadzenImage", component =>
                    {
                        // Path uses the image picker here. Links and menu items use the path
                        // picker for their Path.
                        component.WithProperty("Path", property => property.WithImagePicker());
                    });

                    radzen.AddComponent("RadzenButton", component =>
                    {
                        component.WithProperty("Icon", property => property.WithIconPicker());
                    });

                    radzen.AddComponent("RadzenLink", component =>
                    {
                        // The link gets default text plus both the path and the icon picker.
                        component.WithSource("<RadzenLink Text=\"Text\"></RadzenLink>").WithProperty("Path", property => property.WithPathPicker()).WithProperty("Icon", property => property.WithIconPicker());
                    });

                    radzen.AddComponent("RadzenSplitButtonItem", component =>
                    {
                        // The split button item is configured and hidden, then reached through
                        // RadzenSplitButton's Items alias.
                        component.WithProperty("Icon", property => property.WithIconPicker()).WithProperty("Path", property => property.WithPathPicker()).Hide();
                    });

                    radzen.AddComponent("RadzenSplitButton", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenSplitButtonItem", "Text"));
                    });

                    // Upload headers are hidden. RadzenUpload lists them under the alias Headers,
                    // keyed on Name instead of Text.
                    radzen.HideComponent("RadzenUploadHeader");

                    radzen.AddComponent("RadzenUpload", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Alias("Headers").CollectionOf("Radzen.Blazor.RadzenUploadHeader", "Name"));
                    });

                    radzen.AddComponent("RadzenAccordionItem", component =>
                    {
                        // The accordion item follows the tab item pattern: a ChildContent
                        // container, an icon picker, then hidden.
                        component.WithProperty("ChildContent", property => property.Container()).WithProperty("Icon", property => property.WithIconPicker()).Hide();
                    });

                    radzen.AddComponent("RadzenAccordion", component =>
                    {
                        // The sample opens its one item with Expanded="True". The same string is
                        // passed both as the property name and to PersistIn, while RadzenTabs and
                        // RadzenSteps pass different strings for the two.
                        component.WithSource("<RadzenAccordion>\n    <Items>\n        <RadzenAccordionItem Expanded=\"True\" Text=\"Item 1\"></RadzenAccordionItem>\n    </Items>\n</RadzenAccordion>").Interactive("a[role=tab]").WithProperty("Items", property => property.CollectionOf("Radzen.Blazor.RadzenAccordionItem", "Text")).WithProperty("expandedIdexes", property => property.PersistIn("expandedIdexes"));
                    });

                    radzen.AddComponent("RadzenBreadCrumb", component =>
                    {
                        // The sample places two breadcrumb items directly as child content, which
                        // the Items alias over RadzenBreadCrumbItem covers.
                        component.WithSource("<RadzenBreadCrumb>\n   <RadzenBreadCrumbItem Text=\"Item 1\" />\n   <RadzenBreadCrumbItem Text=\"Item 2\" />\n</RadzenBreadCrumb>").WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenBreadCrumbItem", "Text"));
                    });

                    // The item type is hidden after its parent is added. Elsewhere in this
                    // callback the item is usually hidden first.
                    radzen.HideComponent("RadzenBreadCrumbItem");

                    radzen.AddComponent("RadzenCard", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Container());
                    });

                    radzen.AddComponent("RadzenFieldset", component =>
                    {
                        // The fieldset gets default text, a ChildContent container and an icon
                        // picker.
                        component.WithSource("<RadzenFieldset Text=\"Text\"></RadzenFieldset>").WithProperty("ChildContent", property => property.Container()).WithProperty("Icon", property => property.WithIconPicker());
                    });

                    radzen.AddComponent("RadzenPanel", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Container()).WithProperty("Icon", property => property.WithIconPicker());
                    });

                    radzen.AddComponent("RadzenSplitterPane", component =>
                    {
                        // Panes are containers and hidden. RadzenSplitter lists them under the
                        // alias Panes with a null member argument.
                        component.WithProperty("ChildContent", property => property.Container()).Hide();
                    });

                    radzen.AddComponent("RadzenSplitter", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Alias("Panes").CollectionOf("Radzen.Blazor.RadzenSplitterPane", null));
                    });

                    radzen.AddComponent("RadzenCarousel", component =>
                    {
                        // The sample wraps one RadzenCard with class rz-w-75 inside a single
                        // carousel item. Items names RadzenCarouselItem, which is configured and
                        // hidden just below.
                        component.WithSource("<RadzenCarousel>\n    <Items>\n        <RadzenCarouselItem>\n            <RadzenCard class=\"rz-w-75\"></RadzenCard>\n        </RadzenCarouselItem>\n    </Items>\n</RadzenCarousel>").WithProperty("Items", property => property.CollectionOf("Radzen.Blazor.RadzenCarouselItem", null));
                    });

                    radzen.AddComponent("RadzenCarouselItem", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Container()).Hide();
                    });

                    radzen.AddComponent("RadzenStepsItem", component =>
                    {
                        // Step items are containers and hidden. They are reached through
                        // RadzenSteps' Steps collection.
                        component.WithProperty("ChildContent", property => property.Container()).Hide();
                    });

                    radzen.AddComponent("RadzenSteps", component =>
                    {
                        // The Interactive selector lists three classes separated by commas: the
                        // step items and the previous and next controls. SelectedIndex persists in
                        // _selectedIndex.
                        component.WithSource("<RadzenSteps>\n    <Steps>\n        <RadzenStepsItem Text=\"Step 1\"></RadzenStepsItem>\n    </Steps>\n</RadzenSteps>").Interactive(".rz-steps-item,.rz-steps-prev,.rz-steps-next").WithProperty("Steps", property => property.CollectionOf("Radzen.Blazor.RadzenStepsItem", "Text")).WithProperty("SelectedIndex", property => property.PersistIn("_selectedIndex"));
                    });

                    // The item type is hidden and then named as the Items collection type of the
                    // checkbox list.
                    radzen.HideComponent("RadzenCheckBoxListItem<TValue>");

                    radzen.AddComponent("RadzenCheckBoxList<TValue>", component =>
                    {
                        // ValueProperty and TextProperty get property lists built from the
                        // component's Data property.
                        component.WithRenderer<CheckBoxListRenderer>().WithProperty("Items", property => property.CollectionOf("Radzen.Blazor.RadzenCheckBoxListItem<TValue>", "Text")).WithProperty("ValueProperty", property => property.WithPropertyList("Data")).WithProperty("TextProperty", property => property.WithPropertyList("Data"));
                    });

                    // This entry uses the non-generic name RadzenAutoComplete, unlike the
                    // drop-down and list-box entries written with <TValue>.
                    radzen.AddComponent("RadzenAutoComplete", component =>
                    {
                        component.WithProperty("TextProperty", property => property.WithPropertyList("Data"));
                    });

                    radzen.AddComponent("RadzenAlert", component =>
                    {
                        component.WithProperty("Icon", property => property.WithIconPicker());
                    });

                    radzen.HideComponent("RadzenColorPickerItem");

                    radzen.AddComponent("RadzenColorPicker", component =>
                    {
                        // The color picker aliases ChildContent as Colors and keys the hidden item
                        // type on Value.
                        component.WithProperty("ChildContent", property => property.Alias("Colors").CollectionOf("Radzen.Blazor.RadzenColorPickerItem", "Value"));
                    });

                    radzen.HideComponent("RadzenDropDownItem<TValue>");

                    radzen.AddComponent("RadzenDropDown<TValue>", component =>
                    {
                        // Only the property lists are set. The hidden RadzenDropDownItem<TValue>
                        // is not named in any collection of the drop-down.
                        component.WithProperty("TextProperty", property => property.WithPropertyList("Data")).WithProperty("ValueProperty", property => property.WithPropertyList("Data"));
                    });

                    radzen.HideComponent("RadzenDataFilterItem<TItem>");

                    radzen.AddComponent("RadzenDataFilter<TItem>", component =>
                    {
                        // The Properties collection type is RadzenDataFilterProperty<TItem>, not
                        // the RadzenDataFilterItem<TItem> hidden above. Property gets a list from
                        // Data.
                        component.WithProperty("Properties", property => property.CollectionOf("Radzen.Blazor.RadzenDataFilterProperty<TItem>", "Title")).WithProperty("Property", property => property.WithPropertyList("Data"));
                    });

                    radzen.HideComponent("RadzenDropDownDataGridColumn");

                    radzen.AddComponent("RadzenDropDownDataGrid<TValue>", component =>
                    {
                        // The drop-down grid names the hidden RadzenDropDownDataGridColumn as its
                        // Columns type, keyed on Title, and takes text and value lists from Data.
                        component.WithProperty("Columns", property => property.CollectionOf("Radzen.Blazor.RadzenDropDownDataGridColumn", "Title")).WithProperty("TextProperty", property => property.WithPropertyList("Data")).WithProperty("ValueProperty", property => property.WithPropertyList("Data"));
                    });

                    // These 27 tool names are used twice: the loop below hides each one, and
                    // RadzenHtmlEditor's ChildContent lists each one as an item type. A name added
                    // here is therefore both hidden and accepted as an editor child.
                    var tools = new[]
                    {
                        "RadzenHtmlEditorAlignLeft", "RadzenHtmlEditorCustomTool", "RadzenHtmlEditorJustify", "RadzenHtmlEditorBackground",
                        "RadzenHtmlEditorUnderline", "RadzenHtmlEditorRedo", "RadzenHtmlEditorUndo", "RadzenHtmlEditorImage", "RadzenHtmlEditorSubscript",
                        "RadzenHtmlEditorBold", "RadzenHtmlEditorFormatBlock", "RadzenHtmlEditorFontName", "RadzenHtmlEditorIndent",
                        "RadzenHtmlEditorFontSize", "RadzenHtmlEditorSuperscript", "RadzenHtmlEditorOutdent", "RadzenHtmlEditorLink", "RadzenHtmlEditorColor",
                        "RadzenHtmlEditorUnlink", "RadzenHtmlEditorSeparator", "RadzenHtmlEditorAlignCenter", "RadzenHtmlEditorItalic", "RadzenHtmlEditorStrikeThrough",
                        "RadzenHtmlEditorAlignRight", "RadzenHtmlEditorUnorderedList", "RadzenHtmlEditorOrderedList", "RadzenHtmlEditorRemoveFormat"
                    };

                    foreach (var tool in tools)
                    {
                        radzen.HideComponent(tool);
                    }

                    // These three item types belong to the Color, Background and FontName tools
                    // configured just below.
                    radzen.HideComponent("RadzenHtmlEditorColorItem");
                    radzen.HideComponent("RadzenHtmlEditorBackgroundItem");
                    radzen.HideComponent("RadzenHtmlEditorFontNameItem");

                    // RadzenHtmlEditorColor is already hidden by the tools loop. This entry adds
                    // its Colors collection and calls Hide again.
                    radzen.AddComponent("RadzenHtmlEditorColor", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Alias("Colors").CollectionOf("Radzen.Blazor.RadzenHtmlEditorColorItem", "Value")).Hide();
                    });

                    radzen.AddComponent("RadzenHtmlEditorBackground", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Alias("Colors").CollectionOf("Radzen.Blazor.RadzenHtmlEditorBackgroundItem", "Value")).Hide();
                    });

                    // The font tool aliases ChildContent as Fonts and keys its item type on Text,
                    // not Value as the two color tools do.
                    radzen.AddComponent("RadzenHtmlEditorFontName", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Alias("Fonts").CollectionOf("Radzen.Blazor.RadzenHtmlEditorFontNameItem", "Text")).Hide();
                    });

                    radzen.AddComponent("RadzenHtmlEditor", component =>
                    {
                        // The property callback has a block body so it can run a loop after
                        // setting the alias.
                        component.WithProperty("ChildContent", property =>
                        {
                            property.Alias("Tools");

                            foreach (var tool in tools)
                            {
                                // CollectionOf is called once per tool on the same property, the
                                // way the scheduler chains several calls. For example,
                                // "RadzenHtmlEditorBold" becomes
                                // "Radzen.Blazor.RadzenHtmlEditorBold".
                                property.CollectionOf($"Radzen.Blazor.{tool}", null);
                            }
                        });
                    });

                    radzen.AddComponent("RadzenFormField", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Container());
                    });

                    radzen.HideComponent("RadzenListBoxItem<TValue>");

                    radzen.AddComponent("RadzenListBox<TValue>", component =>
                    {
                        // The list box gets ListBoxRenderer and text and value property lists from
                        // Data. Its item type is hidden just above.
                        component.WithRenderer<ListBoxRenderer>().WithProperty("TextProperty", property => property.WithPropertyList("Data")).WithProperty("ValueProperty", property => property.WithPropertyList("Data"));
                    });

                    radzen.AddComponent("RadzenPickList<TItem>", component =>
                    {
                        // The pick list draws its TextProperty list from Source, not Data as the
                        // other list components do.
                        component.WithRenderer<PickListRenderer>().WithProperty("TextProperty", property => property.WithPropertyList("Source"));
                    });

                    radzen.HideComponent("RadzenRadioButtonListItem<TValue>");

                    radzen.AddComponent("RadzenRadioButtonList<TValue>", component =>
                    {
                        // Four property lists all come from Data: text, value, disabled and
                        // visible. Items names the hidden radio item type keyed on Text.
                        component.WithRenderer<RadioButtonListRenderer>().WithProperty("Items", property => property.CollectionOf("Radzen.Blazor.RadzenRadioButtonListItem<TValue>", "Text")).WithProperty("TextProperty", property => property.WithPropertyList("Data")).WithProperty("ValueProperty", property => property.WithPropertyList("Data")).WithProperty("DisabledProperty", property => property.WithPropertyList("Data")).WithProperty("VisibleProperty", property => property.WithPropertyList("Data"));
                    });

                    radzen.HideComponent("RadzenSelectBarItem");

                    radzen.AddComponent("RadzenSelectBar<TValue>", component =>
                    {
                        // RadzenSelectBarItem is hidden without a type parameter, while the select
                        // bar itself is registered as generic.
                        component.WithRenderer<SelectBarRenderer>().WithProperty("Items", property => property.CollectionOf("Radzen.Blazor.RadzenSelectBarItem", "Text")).WithProperty("TextProperty", property => property.WithPropertyList("Data")).WithProperty("ValueProperty", property => property.WithPropertyList("Data"));
                    });

                    radzen.AddComponent("RadzenTemplateForm<TItem>", component =>
                    {
                        // The sample uses TItem="dynamic" and lays out one row with sizes 12, 3
                        // and 9 at MD. The label's Component and the validator's Component both
                        // equal the text box Name TextBox1, which links all three. A submit button
                        // labelled Save ends the form.
                        component.WithSource("<RadzenTemplateForm TItem=\"dynamic\">\n    <RadzenStack>\n        <RadzenRow>\n            <RadzenColumn Size=\"12\" SizeMD=\"3\">\n                <RadzenLabel Component=\"TextBox1\" style=\"width: 100%\" Text=\"Label\"></RadzenLabel>\n            </RadzenColumn>\n            <RadzenColumn Size=\"12\" SizeMD=\"9\">\n                <RadzenTextBox style=\"display: block; width: 100%\" Name=\"TextBox1\"></RadzenTextBox>\n                <RadzenRequiredValidator Component=\"TextBox1\" style=\"position: absolute\"></RadzenRequiredValidator>\n            </RadzenColumn>\n        </RadzenRow>\n        <RadzenStack Orientation=\"Orientation.Horizontal\" AlignItems=\"AlignItems.Center\" JustifyContent=\"JustifyContent.End\">\n            <RadzenButton ButtonStyle=\"ButtonStyle.Primary\" ButtonType=\"ButtonType.Submit\" Icon=\"save\" Text=\"Save\" Variant=\"Variant.Flat\" />\n        </RadzenStack>\n    </RadzenStack>\n</RadzenTemplateForm>");
                    });

                    // The legacy grid hides its column, cell and row types. Its row is hidden
                    // without a type parameter, unlike the cell and column types.
                    radzen.HideComponent("RadzenGridColumn<TItem>");
                    radzen.HideComponent("RadzenGridCell<TItem>");
                    radzen.HideComponent("RadzenGridRow");

                    radzen.AddComponent("RadzenGrid<TItem>", component =>
                    {
                        // WithTitle gives this entry the display title "RadzenGrid (Legacy)".
                        // Columns names the legacy RadzenGridColumn<TItem>, not the data grid
                        // column.
                        component.WithTitle("RadzenGrid (Legacy)").WithProperty("Columns", property => property.CollectionOf("Radzen.Blazor.RadzenGridColumn<TItem>", "Title"));
                    });

                    radzen.AddComponent("RadzenPager", component =>
                    {
                        // The sample sets Count to 20, so the pager has a number of items to page
                        // through.
                        component.WithSource("<RadzenPager Count=\"20\"></RadzenPager>");
                    });

                    radzen.HideComponent("RadzenSSRSViewerParameter");

                    radzen.AddComponent("RadzenSSRSViewer", component =>
                    {
                        // Report parameters are hidden and listed under Parameters, keyed on Name.
                        component.WithProperty("Parameters", property => property.CollectionOf("Radzen.Blazor.RadzenSSRSViewerParameter", "Name"));
                    });

                    // All six view types are hidden and all six are listed in the scheduler's
                    // Views collection, though its sample uses only the day, week and month views.
                    radzen.HideComponent("RadzenDayView");
                    radzen.HideComponent("RadzenWeekView");
                    radzen.HideComponent("RadzenMonthView");
                    radzen.HideComponent("RadzenYearView");
                    radzen.HideComponent("RadzenYearTimelineView");
                    radzen.HideComponent("RadzenYearPlannerView");

                    radzen.AddComponent("RadzenScheduler<TItem>", component =>
                    {
                        // Start, end and text property paths get type-argument lists from TItem,
                        // and the sample sets TItem to dynamic. ChildContent, aliased Views, gets
                        // one CollectionOf call per view type, six in a chain.
                        component.WithSource("<RadzenScheduler TItem=\"dynamic\">\n    <RadzenDayView></RadzenDayView>\n    <RadzenWeekView></RadzenWeekView>\n    <RadzenMonthView></RadzenMonthView>\n</RadzenScheduler>").WithProperty("StartProperty", property => property.WithTypeArgumentList("TItem")).WithProperty("EndProperty", property => property.WithTypeArgumentList("TItem")).WithProperty("TextProperty", property => property.WithTypeArgumentList("TItem")).WithProperty("ChildContent", property => property.Alias("Views").CollectionOf("Radzen.Blazor.RadzenDayView", null).CollectionOf("Radzen.Blazor.RadzenWeekView", null).CollectionOf("Radzen.Blazor.RadzenMonthView", null).CollectionOf("Radzen.Blazor.RadzenYearView", null).CollectionOf("Radzen.Blazor.RadzenYearTimelineView", null).CollectionOf("Radzen.Blazor.RadzenYearPlannerView", null));
                    });

                    radzen.AddComponent("RadzenTocItem", component =>
                    {
                        // TOC items nest the same way as menu items: an Items alias over their own
                        // type, then hidden.
                        component.WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenTocItem", "Text")).Hide();
                    });

                    radzen.AddComponent("RadzenToc", component =>
                    {
                        component.WithSource("<RadzenToc>\n    <RadzenTocItem Text=\"Item 1\"></RadzenTocItem>\n</RadzenToc>").WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenTocItem", "Text"));
                    });

                    radzen.AddComponent("RadzenTreeItem", component =>
                    {
                        component.WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenTreeItem", "Text")).Hide();
                    });

                    // Tree levels are hidden and accepted as a second item type of RadzenTree's
                    // Items.
                    radzen.HideComponent("RadzenTreeLevel");

                    radzen.AddComponent("RadzenTree", component =>
                    {
                        // Items takes two types: tree items keyed on Text, and tree levels with a
                        // null member argument.
                        component.WithSource("<RadzenTree>\n    <RadzenTreeItem Text=\"Item 1\"></RadzenTreeItem>\n</RadzenTree>").WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenTreeItem", "Text").CollectionOf("Radzen.Blazor.RadzenTreeLevel", null));
                    });

                    radzen.AddComponent("RadzenRequiredValidator", component =>
                    {
                        // The eight validator entries down to RadzenCustomValidator all share
                        // ValidatorRenderer and set nothing else.
                        component.WithRenderer<ValidatorRenderer>();
                    });

                    radzen.AddComponent("RadzenDataAnnotationValidator", component =>
                    {
                        component.WithRenderer<ValidatorRenderer>();
                    });

                    radzen.AddComponent("RadzenEmailValidator", component =>
                    {
                        component.WithRenderer<ValidatorRenderer>();
                    });

                    radzen.AddComponent("RadzenRegexValidator", component =>
                    {
                        component.WithRenderer<ValidatorRenderer>();
                    });

                    radzen.AddComponent("RadzenCompareValidator", component =>
                    {
                        component.WithRenderer<ValidatorRenderer>();
                    });

                    radzen.AddComponent("RadzenLengthValidator", component =>
                    {
                        component.WithRenderer<ValidatorRenderer>();
                    });

                    radzen.AddComponent("RadzenNumericRangeValidator", component =>
                    {
                        component.WithRenderer<ValidatorRenderer>();
                    });

                    radzen.AddComponent("RadzenCustomValidator", component =>
                    {
                        component.WithRenderer<ValidatorRenderer>();
                    });

                    radzen.AddComponent("RadzenArcGaugeScale", component =>
                    {
                        // Each arc gauge scale aliases ChildContent as Values over
                        // RadzenArcGaugeScaleValue and is hidden. The value type is hidden on its
                        // own just below.
                        component.WithProperty("ChildContent", property => property.Alias("Values").CollectionOf("Radzen.Blazor.RadzenArcGaugeScaleValue", null)).Hide();
                    });

                    radzen.HideComponent("RadzenArcGaugeScaleValue");

                    radzen.AddComponent("RadzenArcGauge", component =>
                    {
                        // The sample nests one scale holding one value of 40. Scales names the arc
                        // gauge scale type configured above.
                        component.WithSource("<RadzenArcGauge>\n    <RadzenArcGaugeScale>\n        <RadzenArcGaugeScaleValue Value=\"40\" />\n    </RadzenArcGaugeScale>\n</RadzenArcGauge>").WithProperty("ChildContent", property => property.Alias("Scales").CollectionOf("Radzen.Blazor.RadzenArcGaugeScale", null));
                    });

                    radzen.AddComponent("RadzenRadialGaugeScale", component =>
                    {
                        // A radial scale's Items takes two types, pointers and ranges, both with
                        // null members. Both are hidden below.
                        component.WithProperty("ChildContent", property => property.Alias("Items").CollectionOf("Radzen.Blazor.RadzenRadialGaugeScalePointer", null).CollectionOf("Radzen.Blazor.RadzenRadialGaugeScaleRange", null)).Hide();
                    });

                    radzen.HideComponent("RadzenRadialGaugeScalePointer");
                    radzen.HideComponent("RadzenRadialGaugeScaleRange");

                    radzen.AddComponent("RadzenRadialGauge", component =>
                    {
                        // The sample holds one scale with one pointer at 40.
                        component.WithSource("<RadzenRadialGauge>\n    <RadzenRadialGaugeScale>\n        <RadzenRadialGaugeScalePointer Value=\"40\" />\n    </RadzenRadialGaugeScale>\n</RadzenRadialGauge>").WithProperty("ChildContent", property => property.Alias("Scales").CollectionOf("Radzen.Blazor.RadzenRadialGaugeScale", null));
                    });

                    radzen.AddComponent("RadzenMarkdown", component =>
                    {
                        component.WithSource("<RadzenMarkdown>## Markdown</RadzenMarkdown>");
                    });

                    // Nine generic series names. Each is registered below with the same settings,
                    // and each becomes a collection type of the chart's Series.
                    var chartSeries = new []
                    {
                        "RadzenAreaSeries<TItem>", "RadzenLineSeries<TItem>", "RadzenPieSeries<TItem>", "RadzenDonutSeries<TItem>", "RadzenBarSeries<TItem>", "RadzenColumnSeries<TItem>", "RadzenStackedAreaSeries<TItem>", "RadzenStackedBarSeries<TItem>", "RadzenStackedColumnSeries<TItem>"
                    };

                    // Four option names, hidden in the loop below and turned into nested
                    // properties of the chart.
                    var chartOptions = new[]
                    {
                        "RadzenColumnOptions", "RadzenBarOptions", "RadzenChartTooltipOptions", "RadzenLegend"
                    };

                    // The two axes are registered with their own nested properties and also appear
                    // as nested properties of the chart.
                    var chartAxes = new[]
                    {
                        "RadzenValueAxis", "RadzenCategoryAxis"
                    };

                    // Ten axis option names; RadzenSeriesAnnotation<TItem> is the only generic
                    // one. They become nested properties of each axis and are hidden below.
                    var chartAxisOptions = new[]
                    {
                        "RadzenGridLines", "RadzenAxisTitle", "RadzenSeriesAnnotation<TItem>", "RadzenSeriesDataLabels", "RadzenSeriesTrendLine", "RadzenSeriesModeLine", "RadzenSeriesMeanLine", "RadzenSeriesMedianLine", "RadzenSeriesValueLine", "RadzenTicks"
                    };
                    
                    foreach (var axis in chartAxes)
                    {
                        // Each axis gets a ChildContent with one nested property per axis option,
                        // 10 in all, and is then hidden.
                        radzen.AddComponent(axis, component =>
                        {
                            component.WithProperty("ChildContent", property =>
                            {
                                foreach (var option in chartAxisOptions)
                                {
                                    // Both Replace calls derive the nested property name. For
                                    // example, "RadzenSeriesAnnotation<TItem>" gives
                                    // "SeriesAnnotation", with type
                                    // "Radzen.Blazor.RadzenSeriesAnnotation<TItem>".
                                    // "RadzenGridLines" gives "GridLines".
                                    property.WithNestedProperty(option.Replace("Radzen", "").Replace("<TItem>", ""), "Radzen.Blazor", $"Radzen.Blazor.{option}");
                                }
                            }).Hide();
                        });
                    }
                    
                    foreach (var series in chartSeries)
                    {
                        radzen.AddComponent(series, component =>
                        {
                            // Every series gets the same settings: a nested Markers property of
                            // type RadzenMarkers, Category and Value property lists from TItem,
                            // SeriesRenderer, and Hide(). The series name itself is not used
                            // inside the callback.
                            component.WithProperty("ChildContent", property => property.WithNestedProperty("Markers", "Radzen.Blazor", "Radzen.Blazor.RadzenMarkers")).WithProperty("CategoryProperty", property => property.WithTypeArgumentList("TItem")).WithProperty("ValueProperty", property => property.WithTypeArgumentList("TItem")).WithRenderer<SeriesRenderer>().Hide();
                        });
                    }

                    // RadzenMarkers is hidden but still named as the nested Markers type of every
                    // series.
                    radzen.HideComponent("RadzenMarkers");

                    // Concat joins 4 option names and 10 axis option names, so 14 components are
                    // hidden. The axes are left out because their own AddComponent calls already
                    // end in Hide().
                    foreach (var option in chartOptions.Concat(chartAxisOptions))
                    {
                        radzen.HideComponent(option);
                    }

                    radzen.AddComponent("RadzenChart", component =>
                    {
                        // ChildContent is aliased as Series. It gets 6 nested properties, from the
                        // 4 options and 2 axes, plus 9 collection types, one per series.
                        component.WithRenderer<ChartRenderer>().WithProperty("ChildContent", property =>
                        {
                            property.Alias("Series");
                            
                            foreach (var option in chartOptions.Concat(chartAxes))
                            {
                                // Only "Radzen" is removed here, since none of these six names has
                                // a type parameter. For example, "RadzenCategoryAxis" gives
                                // "CategoryAxis" with type "Radzen.Blazor.RadzenCategoryAxis".
                                property.WithNestedProperty(option.Replace("Radzen", ""), "Radzen.Blazor", $"Radzen.Blazor.{option}");
                            }
                            
                            foreach (var series in chartSeries)
                            {
                                // The series name keeps its type parameter. For example,
                                // "RadzenLineSeries<TItem>" becomes
                                // "Radzen.Blazor.RadzenLineSeries<TItem>", matching how other
                                // generic item types such as RadzenDataGridColumn<TItem> are
                                // written.
                                property.CollectionOf($"Radzen.Blazor.{series}", null);
                            }
                        });
                    });
                });
            });
        }
    }
}
