// Stand-in for Visual Studio's toolbox, as its automation server shows it. The toolbox lasts
// from run to run in the per-user registry, under Software\Microsoft\VisualStudio\<version>\Toolbox:
// a subkey a tab, its default value the tab's name (Mono's registry keeps no case in key names),
// and a string value an item, named after the item and holding the assembly it came from. The
// implicit Pointer item of every tab is not stored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace VisualStudio
{
    /// <summary>
    /// The toolbox of one IDE.
    /// </summary>
    public class ToolBox : EnvDTE.ToolBox
    {
        readonly DTE mDte;

        public ToolBox(DTE dte)
        {
            mDte = dte;
        }

        public EnvDTE.ToolBoxTabs ToolBoxTabs => new ToolBoxTabs(mDte);

        public EnvDTE.DTE DTE => throw new NotSupportedException();
        public EnvDTE.Window Parent => throw new NotSupportedException();
        public EnvDTE.ToolBoxTab ActiveTab => throw new NotSupportedException();
    }

    /// <summary>
    /// The tabs of the toolbox, one subkey each.
    /// </summary>
    public class ToolBoxTabs : EnvDTE.ToolBoxTabs
    {
        readonly DTE mDte;

        public ToolBoxTabs(DTE dte)
        {
            mDte = dte;
        }

        public IEnumerator GetEnumerator()
        {
            List<EnvDTE.ToolBoxTab> tabs = new List<EnvDTE.ToolBoxTab>();
            using (RegistryKey toolbox = mDte.OpenUserKey(@"\Toolbox"))
            {
                foreach (string keyName in toolbox.GetSubKeyNames())
                {
                    using (RegistryKey tabKey = toolbox.OpenSubKey(keyName))
                    {
                        tabs.Add(new ToolBoxTab(mDte, (string)tabKey.GetValue("", keyName)));
                    }
                }
            }
            return tabs.GetEnumerator();
        }

        public EnvDTE.ToolBoxTab Add(string Name)
        {
            using (RegistryKey tabKey = mDte.OpenUserKey(@"\Toolbox\" + Name))
            {
                tabKey.SetValue("", Name);
            }
            return new ToolBoxTab(mDte, Name);
        }

        public EnvDTE.DTE DTE => throw new NotSupportedException();
        public EnvDTE.ToolBox Parent => throw new NotSupportedException();
        public int Count => throw new NotSupportedException();
        public EnvDTE.ToolBoxTab Item(object index) => throw new NotSupportedException();
    }

    /// <summary>
    /// One tab, by name.
    /// </summary>
    public class ToolBoxTab : EnvDTE.ToolBoxTab
    {
        readonly DTE mDte;
        readonly string mName;

        public ToolBoxTab(DTE dte, string name)
        {
            mDte = dte;
            mName = name;
        }

        internal DTE Ide => mDte;

        public string Name { get { return mName; } set { throw new NotSupportedException(); } }

        public EnvDTE.ToolBoxItems ToolBoxItems => new ToolBoxItems(this);

        /// <summary>
        /// Shows the tab; nothing that lasts changes.
        /// </summary>
        public void Activate()
        {
        }

        public void Delete()
        {
            using (RegistryKey toolbox = mDte.OpenUserKey(@"\Toolbox"))
            {
                toolbox.DeleteSubKeyTree(mName);
            }
        }

        public EnvDTE.ToolBoxTabs Collection => throw new NotSupportedException();
        public EnvDTE.DTE DTE => throw new NotSupportedException();
        public bool ListView { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    }

    /// <summary>
    /// The items of one tab: the implicit Pointer, then one named string value each.
    /// </summary>
    public class ToolBoxItems : EnvDTE.ToolBoxItems
    {
        public const string cPointer = "Pointer";

        readonly ToolBoxTab mTab;

        public ToolBoxItems(ToolBoxTab tab)
        {
            mTab = tab;
        }

        internal RegistryKey OpenTabKey()
        {
            return mTab.Ide.OpenUserKey(@"\Toolbox\" + mTab.Name);
        }

        public IEnumerator GetEnumerator()
        {
            using (RegistryKey tabKey = OpenTabKey())
            {
                return new[] { cPointer }.Concat(tabKey.GetValueNames().Where(name => name != "")).Select(name => new ToolBoxItem(this, name)).ToList().GetEnumerator();
            }
        }

        /// <summary>
        /// Adds the components of a .NET assembly. From 12.0 on the IDE needs an open project for it.
        /// </summary>
        public EnvDTE.ToolBoxItem Add(string Name, object Data, EnvDTE.vsToolBoxItemFormat Format)
        {
            if (Format != EnvDTE.vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent)
            {
                throw new NotSupportedException("Only .NET components can be added");
            }
            if (new Version(mTab.Ide.Version) >= new Version("12.0") && !mTab.Ide.IsProjectOpen)
            {
                throw new InvalidOperationException("No project is open to add toolbox items to");
            }
            return AddComponents((string)Data).FirstOrDefault();
        }

        /// <summary>
        /// Adds an item for each public, non-abstract class of the assembly that is a component,
        /// named after the class. Throws when the file is no loadable assembly.
        /// </summary>
        internal List<EnvDTE.ToolBoxItem> AddComponents(string assemblyPath)
        {
            Assembly assembly = Assembly.Load(File.ReadAllBytes(assemblyPath));
            List<EnvDTE.ToolBoxItem> added = new List<EnvDTE.ToolBoxItem>();
            using (RegistryKey tabKey = OpenTabKey())
            {
                foreach (Type type in assembly.GetExportedTypes())
                {
                    if (type.IsClass && !type.IsAbstract && typeof(IComponent).IsAssignableFrom(type))
                    {
                        tabKey.SetValue(type.Name, assemblyPath);
                        added.Add(new ToolBoxItem(this, type.Name));
                    }
                }
            }
            return added;
        }

        public EnvDTE.ToolBoxTab Parent => throw new NotSupportedException();
        public EnvDTE.DTE DTE => throw new NotSupportedException();
        public int Count => throw new NotSupportedException();
        public EnvDTE.ToolBoxItem SelectedItem => throw new NotSupportedException();
        public EnvDTE.ToolBoxItem Item(object index) => throw new NotSupportedException();
    }

    /// <summary>
    /// One item of a tab, by name.
    /// </summary>
    public class ToolBoxItem : EnvDTE.ToolBoxItem
    {
        readonly ToolBoxItems mItems;
        readonly string mName;

        public ToolBoxItem(ToolBoxItems items, string name)
        {
            mItems = items;
            mName = name;
        }

        public string Name { get { return mName; } set { throw new NotSupportedException(); } }

        public void Delete()
        {
            if (mName == ToolBoxItems.cPointer)
            {
                throw new InvalidOperationException("The Pointer item cannot be deleted");
            }
            using (RegistryKey tabKey = mItems.OpenTabKey())
            {
                tabKey.DeleteValue(mName);
            }
        }

        public EnvDTE.ToolBoxItems Collection => throw new NotSupportedException();
        public EnvDTE.DTE DTE => throw new NotSupportedException();
        public void Select() => throw new NotSupportedException();
    }
}
