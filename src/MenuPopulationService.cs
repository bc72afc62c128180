/*
 * Collects menu content that plugins add to named host menus. Plugins register a factory for a
 * menu name. On each request every factory builds a WPF Menu for the given menu Guid, and its
 * controls are detached and returned as a flat list, each tagged with its plugin and a
 * slash-separated path. A name joined with underscores first cuts a submenu out of each built
 * menu, which is then flattened the same way. Failures are logged per record, so one failing
 * factory does not stop the rest.
 */
namespace Maps.Plugins.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Controls;
    using Rendario.Applications.Perseus.Interfaces;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Controls;

    public class MenuPopulationService : Maps.Plugins.Interfaces.Services.IMenuPopulationService, IMenuPluginContainer
    {
        /// <summary>
        /// Keyed by menu name; each entry groups records by plugin Guid, and one plugin may hold
        /// several records for the same menu.
        /// </summary>
        private Dictionary<string, MenuAddons> menusAddons = new Dictionary<string, MenuAddons>();

        /// <summary>
        /// Initializes the service.
        /// </summary>
        public void Initialize()
        {
        }

        /// <summary>
        /// Repeated calls with the same menu and plugin append another record instead of replacing
        /// the first, so each factory is later invoked once per registration.
        /// </summary>
        public void RegisterMenuAddon(string menuName, Guid pluginGuid, Func<Guid, Menu> creationMethod)
        {
            MenuAddons addons;
            if (!menusAddons.TryGetValue(menuName, out addons))
            {
                addons = new MenuAddons(menuName);
                menusAddons.Add(menuName, addons);
            }

            if (addons.Addons.ContainsKey(pluginGuid))
            {
                addons.Addons[pluginGuid].Add(new MenuAddonRecord(menuName, pluginGuid, creationMethod));
            }
            else
            {
                addons.Addons.Add(pluginGuid, new List<MenuAddonRecord>() { new MenuAddonRecord(menuName, pluginGuid, creationMethod) });
            }
        }

        /// <summary>
        /// Drops every record the plugin has under that menu; an unknown menu name or plugin Guid
        /// is ignored, and the menu's entry stays in the dictionary even when it becomes empty.
        /// </summary>
        public void UnregisterMenuAddon(string menuName, Guid pluginGuid)
        {
            MenuAddons addons;
            if (menusAddons.TryGetValue(menuName, out addons))
            {
                addons.Addons.Remove(pluginGuid);
            }
        }

        /// <summary>
        /// Returns null, not an empty list, when the root name was never registered. Example:
        /// "Tools_Export" splits into [Tools, Export] and takes the submenu route, while "Tools"
        /// goes straight to the root lookup. Empty segments are dropped, so "Tools_" yields one
        /// segment and the lookup then uses the unsplit name "Tools_".
        /// </summary>
        public IList<IMenuItem> GetItemsForMenu(string menuName, Guid menuGuid)
        {
            List<IMenuItem> items = new List<IMenuItem>();

            // A menu name separated by "_" denotes a path to a submenu of a registered menu.
            string[] pathSegments = menuName.Split(new string[] { "_" },
                StringSplitOptions.RemoveEmptyEntries);
            if (pathSegments.Length > 1)
            {
                items = this.GetItemsFromSubMenu(pathSegments.ToList(), menuGuid);
            }
            else
            {
                items = this.GetItemsForMenu_Internal(menuName, menuGuid);
            }

            return items;
        }

        private List<IMenuItem> GetItemsFromSubMenu(List<string> menuTree, Guid menuGuid)
        {
            // the starting point should always be the first index
            string beginNode = menuTree[0];

            if (!this.menusAddons.TryGetValue(beginNode, out MenuAddons addons))
            {
                // default return null--the menu node is not associated
                return null;
            }

            List<IMenuItem> items = new List<IMenuItem>();

            foreach (var addon in addons.Addons.Values)
            {
                foreach (MenuAddonRecord addonRecord in addon)
                {
                    try
                    {
                        Menu fullMenu = addonRecord.CreationMethod(menuGuid);

                        Menu menu = FindSubMenu(fullMenu, menuTree);

                        // Items are tagged with the last path segment only, e.g. "Export" for
                        // Tools_Export, not the whole chain.
                        PopulateWithItems(items, menu.DataContext, menu.Items, menuTree.Last(), addonRecord.PluginGuid);
                    }
                    catch (Exception ex)
                    {
                        // Catches factory failures and the NullReferenceException that FindSubMenu
                        // throws for a missing submenu, so the remaining records still contribute.
                        Log.Error("Could not create menu item.", ex);
                    }
                }
            }

            return items;
        }

        private List<IMenuItem> GetItemsForMenu_Internal(string menuName, Guid menuGuid)
        {
            if (!menusAddons.TryGetValue(menuName, out MenuAddons addons))
            {
                return null;
            }

            List<IMenuItem> items = new List<IMenuItem>();

            foreach (var addon in addons.Addons.Values)
            {
                foreach (MenuAddonRecord addonRecord in addon)
                {
                    try
                    {
                        var menu = addonRecord.CreationMethod(menuGuid);

                        PopulateWithItems(items, menu.DataContext, menu.Items, menuName, addonRecord.PluginGuid);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not create menu item.", ex);
                    }
                }
            }

            return items;

        }

        public void ReleaseItemsForMenu(string menuName, IList<IMenuItem> items)
        {
            Menu menu = new Menu();

            foreach (var item in items)
            {
                menu.Items.Add(item.MenuControl);
            }
        }

        /// <summary>
        /// Walks the path below the root segment by matching MenuItem.Name at each level, e.g.
        /// [Tools, Export, Formats] looks for Export among the top items and then for Formats
        /// inside it, throwing when a segment has no match. The deepest match's MenuItem children
        /// move into a new Menu that shares the full menu's data context; other children such as
        /// separators stay behind.
        /// </summary>
        private Menu FindSubMenu(Menu fullMenu, List<string> originalSearchList)
        {
            // Copies the list so that removing the root segment leaves the caller's list intact,
            // because GetItemsFromSubMenu still reads its last element.
            List<string> searchList = originalSearchList.ToList();
            searchList.RemoveAt(0);
            Menu subMenu = new Menu();

            // Share the data context of previous menu with the sub-menu
            subMenu.DataContext = fullMenu.DataContext;
            ItemCollection current = fullMenu.Items;
            MenuItem target = null;
            foreach (var requestMenu in searchList)
            {
                target = null;
                foreach (var item in current)
                {
                    if (item is MenuItem && ((MenuItem)item).Name.Equals(requestMenu))
                    {
                        target = item as MenuItem;
                        break;
                    }
                }

                if (target == null)
                {
                    throw new NullReferenceException("failed to find desired sub menu");
                }

                current = target.Items;
            }

            // must populate a list before removing the relationship,
            // otherwise the list of items will be null
            var items = new List<MenuItem>();
            if (target == null)
            {
                throw new NullReferenceException("failed to find desired sub menu");
            }

            foreach (var item in target.Items)
            {
                if (item is MenuItem)
                {
                    items.Add(item as MenuItem);
                }
            }

            foreach (var item in items)
            {
                // A WPF element can have only one logical parent, so each item leaves target.Items
                // before it joins subMenu.
                target.Items.Remove(item);
                subMenu.Items.Add(item);
            }

            return subMenu;
        }

        /// <summary>
        /// Adds every Control in the collection as a flat item tagged with the current path, then
        /// detaches them all. Example: under "Tools", items [A, Separator named Group, B] give A
        /// and the separator the path "Tools" and give B "Tools/Group". A named MenuItem Sub with
        /// children adds Sub itself at the current path and its children under "Tools/Sub".
        /// </summary>
        private void PopulateWithItems(IList<IMenuItem> pluginMenuItems, object dataContext, ItemCollection items, string path, Guid pluginGuid)
        {
            string itemPath = path;

            List<Control> itemsToRemove = new List<Control>();

            foreach (var item in items)
            {
                if (item is Control control)
                {
                    itemsToRemove.Add(control);
                    var pluginMenuItem = new PluginMenuItem(pluginGuid, control, itemPath);
                    pluginMenuItems.Add(pluginMenuItem);

                    // If separator then update the menu path accordingly
                    if (!string.IsNullOrWhiteSpace(control.Name))
                    {
                        if (control is ItemsControl)
                        {
                            var ctrl = (ItemsControl)control;
                            if (ctrl.Items != null && ctrl.Items.Count > 0)
                            {
                                // Recursion builds on path, not itemPath, so an earlier
                                // separator's name is not part of a nested menu's path. The
                                // child's own data context wins and otherwise the inherited one is
                                // passed down; its children are detached inside this call, before
                                // their parent is.
                                PopulateWithItems(pluginMenuItems, ctrl.DataContext != null ? ctrl.DataContext : dataContext, ctrl.Items, path + "/" + ctrl.Name, pluginGuid);
                            }
                        }
                        else if (control is Separator)
                        {
                            // Affects only siblings after the separator, because the separator
                            // itself was already added with the earlier path.
                            itemPath = path + "/" + control.Name;
                        }
                    }
                }
            }

            // Removal waits until enumeration ends, because changing an ItemCollection while
            // iterating over it throws.
            foreach (var item in itemsToRemove)
            {
                items.Remove(item);
                if (item.DataContext == null)
                {
                    // A control taken out of the menu loses its inherited context, so one with no
                    // context of its own gets the menu's context explicitly.
                    item.DataContext = dataContext;
                }
            }
        }

        private class MenuAddons
        {
            public MenuAddons(string menuName)
            {
                MenuName = menuName;
                Addons = new Dictionary<Guid, List<MenuAddonRecord>>();
            }

            public string MenuName { get; private set; }

            public Dictionary<Guid, List<MenuAddonRecord>> Addons { get; private set; }
        }

        private class MenuAddonRecord
        {
            public MenuAddonRecord(string menuName, Guid pluginGuid, Func<Guid, Menu> creationMethod)
            {
                MenuName = menuName;
                PluginGuid = pluginGuid;
                CreationMethod = creationMethod;
            }

            public string MenuName { get; private set; }

            public Guid PluginGuid { get; private set; }

            public Func<Guid, Menu> CreationMethod { get; private set; }
        }

        private class PluginMenuItem : Maps.Plugins.Interfaces.Controls.IMenuItem
        {
            public PluginMenuItem(Guid pluginGuid, Control item, string itemPath)
            {
                PluginGuid = pluginGuid;
                MenuControl = item;
                MenuItemPath = itemPath;
            }

            public Control MenuControl { get; private set; }

            public string MenuItemPath { get; private set; }

            public Guid PluginGuid { get; private set; }
        }
    }
}
