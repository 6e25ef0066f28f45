// Stand-in for Visual Studio's automation server: the DTE object that the ProgID
// VisualStudio.DTE.<version> creates, with its Windows, the toolbox window and the Solution.
// It does the work of the members that ToolboxInstaller calls; every other member throws
// NotSupportedException. The toolbox itself lives in the registry (ToolBox.cs).
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VisualStudio
{
    [ProgId("VisualStudio.DTE.7.1")] public class DTE71 : DTE { public DTE71() : base("7.1") { } }
    [ProgId("VisualStudio.DTE.8.0")] public class DTE80 : DTE { public DTE80() : base("8.0") { } }
    [ProgId("VisualStudio.DTE.9.0")] public class DTE90 : DTE { public DTE90() : base("9.0") { } }
    [ProgId("VisualStudio.DTE.10.0")] public class DTE100 : DTE { public DTE100() : base("10.0") { } }
    [ProgId("VisualStudio.DTE.11.0")] public class DTE110 : DTE { public DTE110() : base("11.0") { } }
    [ProgId("VisualStudio.DTE.12.0")] public class DTE120 : DTE { public DTE120() : base("12.0") { } }
    [ProgId("VisualStudio.DTE.14.0")] public class DTE140 : DTE { public DTE140() : base("14.0") { } }
    [ProgId("VisualStudio.DTE.15.0")] public class DTE150 : DTE { public DTE150() : base("15.0") { } }
    [ProgId("VisualStudio.DTE.16.0")] public class DTE160 : DTE { public DTE160() : base("16.0") { } }

    /// <summary>
    /// One IDE of the version it is made with.
    /// </summary>
    public class DTE : EnvDTE._DTE
    {
        public const string cBaseKeyPath = @"Software\Microsoft\VisualStudio\";

        readonly string mVersion;
        readonly Windows mWindows;
        readonly Solution mSolution = new Solution();

        public DTE(string version)
        {
            mVersion = version;
            mWindows = new Windows(new Window(new ToolBox(this)));
        }

        public string Version => mVersion;
        public EnvDTE.Windows Windows => mWindows;
        public EnvDTE.Solution Solution => mSolution;

        /// <summary>
        /// The per-user key of this version, created when absent.
        /// </summary>
        internal RegistryKey OpenUserKey(string subKey)
        {
            return Registry.CurrentUser.CreateSubKey(cBaseKeyPath + mVersion + subKey);
        }

        /// <summary>
        /// The project context that adding toolbox items needs from 12.0 on.
        /// </summary>
        internal bool IsProjectOpen => mSolution.IsOpen;

        public void ExecuteCommand(string CommandName, string CommandArgs)
        {
            if (CommandName == "Tools.InstallCommunityControls")
            {
                // Each subfolder of <VisualStudioLocation>\Controls becomes a tab of its assemblies.
                string location;
                using (RegistryKey userKey = OpenUserKey(""))
                {
                    location = userKey.GetValue("VisualStudioLocation") as string;
                }
                string controls = Path.Combine(location, "Controls");
                if (!Directory.Exists(controls))
                {
                    return;
                }
                ToolBoxTabs tabs = new ToolBoxTabs(this);
                foreach (string folder in Directory.GetDirectories(controls))
                {
                    ToolBoxItems items = new ToolBoxItems((ToolBoxTab)tabs.Add(Path.GetFileName(folder)));
                    foreach (string assembly in Directory.GetFiles(folder, "*.dll"))
                    {
                        items.AddComponents(assembly);
                    }
                }
            }
            else if (CommandName != "View.PropertiesWindow")
            {
                // View.PropertiesWindow is accepted and does nothing in this stub, whereas the
                // real IDE opens the Properties window.
                throw new ArgumentException("Unknown command: " + CommandName);
            }
        }

        /// <summary>
        /// Here Quit only drops the recorded project and leaves this object usable, while the real
        /// IDE closes and its process ends.
        /// </summary>
        public void Quit()
        {
            // The toolbox is already kept in the registry; nothing else outlives the IDE.
            mSolution.Close(false);
        }

        public string Name => throw new NotSupportedException();
        public string FileName => throw new NotSupportedException();
        public object CommandBars => throw new NotSupportedException();
        public EnvDTE.Events Events => throw new NotSupportedException();
        public EnvDTE.AddIns AddIns => throw new NotSupportedException();
        public EnvDTE.Window MainWindow => throw new NotSupportedException();
        public EnvDTE.Window ActiveWindow => throw new NotSupportedException();
        public EnvDTE.vsDisplay DisplayMode { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.Commands Commands => throw new NotSupportedException();
        public EnvDTE.Properties get_Properties(string Category, string Page) => throw new NotSupportedException();
        public EnvDTE.SelectedItems SelectedItems => throw new NotSupportedException();
        public string CommandLineArguments => throw new NotSupportedException();
        public bool get_IsOpenFile(string ViewKind, string FileName) => throw new NotSupportedException();
        EnvDTE.DTE EnvDTE.DTE.DTE => throw new NotSupportedException();
        public int LocaleID => throw new NotSupportedException();
        public EnvDTE.WindowConfigurations WindowConfigurations => throw new NotSupportedException();
        public EnvDTE.Documents Documents => throw new NotSupportedException();
        public EnvDTE.Document ActiveDocument => throw new NotSupportedException();
        public EnvDTE.Globals Globals => throw new NotSupportedException();
        public EnvDTE.StatusBar StatusBar => throw new NotSupportedException();
        public string FullName => throw new NotSupportedException();
        public bool UserControl { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.ObjectExtenders ObjectExtenders => throw new NotSupportedException();
        public EnvDTE.Find Find => throw new NotSupportedException();
        public EnvDTE.vsIDEMode Mode => throw new NotSupportedException();
        public EnvDTE.ItemOperations ItemOperations => throw new NotSupportedException();
        public EnvDTE.UndoContext UndoContext => throw new NotSupportedException();
        public EnvDTE.Macros Macros => throw new NotSupportedException();
        public object ActiveSolutionProjects => throw new NotSupportedException();
        public EnvDTE.DTE MacrosIDE => throw new NotSupportedException();
        public string RegistryRoot => throw new NotSupportedException();
        public EnvDTE.DTE Application => throw new NotSupportedException();
        public EnvDTE.ContextAttributes ContextAttributes => throw new NotSupportedException();
        public EnvDTE.SourceControl SourceControl => throw new NotSupportedException();
        public bool SuppressUI { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.Debugger Debugger => throw new NotSupportedException();
        public string Edition => throw new NotSupportedException();
        public object GetObject(string Name) => throw new NotSupportedException();
        public EnvDTE.Window OpenFile(string ViewKind, string FileName) => throw new NotSupportedException();
        public EnvDTE.wizardResult LaunchWizard(string VSZFile, ref object[] ContextParams) => throw new NotSupportedException();
        public string SatelliteDllPath(string Path, string Name) => throw new NotSupportedException();
    }

    /// <summary>
    /// The IDE's windows, of which the toolbox is the one that can be looked up.
    /// </summary>
    public class Windows : EnvDTE.Windows
    {
        readonly Window mToolboxWindow;

        public Windows(Window toolboxWindow)
        {
            mToolboxWindow = toolboxWindow;
        }

        public EnvDTE.Window Item(object index)
        {
            if (string.Equals(index as string, EnvDTE.Constants.vsWindowKindToolbox, StringComparison.OrdinalIgnoreCase))
            {
                // Only the toolbox kind resolves here; a numeric index or any other window kind
                // throws, whereas the real IDE can look up any of its windows.
                return mToolboxWindow;
            }
            throw new ArgumentException("No window of kind " + index);
        }

        public int Count => throw new NotSupportedException();
        public EnvDTE.DTE DTE => throw new NotSupportedException();
        public EnvDTE.DTE Parent => throw new NotSupportedException();
        public IEnumerator GetEnumerator() => throw new NotSupportedException();
        public EnvDTE.Window CreateToolWindow(EnvDTE.AddIn AddInInst, string ProgID, string Caption, string GuidPosition, ref object DocObj) => throw new NotSupportedException();
        public EnvDTE.Window CreateLinkedWindowFrame(EnvDTE.Window Window1, EnvDTE.Window Window2, EnvDTE.vsLinkedWindowType Link) => throw new NotSupportedException();
    }

    /// <summary>
    /// The toolbox window, whose Object is the ToolBox.
    /// </summary>
    public class Window : EnvDTE.Window
    {
        readonly ToolBox mToolBox;

        public Window(ToolBox toolBox)
        {
            mToolBox = toolBox;
        }

        public object Object => mToolBox;

        public EnvDTE.Windows Collection => throw new NotSupportedException();
        public bool Visible { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public int Left { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public int Top { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public int Width { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public int Height { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.vsWindowState WindowState { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.vsWindowType Type => throw new NotSupportedException();
        public EnvDTE.LinkedWindows LinkedWindows => throw new NotSupportedException();
        public EnvDTE.Window LinkedWindowFrame => throw new NotSupportedException();
        public IntPtr HWnd => throw new NotSupportedException();
        public string Kind => throw new NotSupportedException();
        public string ObjectKind => throw new NotSupportedException();
        public object get_DocumentData(string bstrWhichData) => throw new NotSupportedException();
        public EnvDTE.ProjectItem ProjectItem => throw new NotSupportedException();
        public EnvDTE.Project Project => throw new NotSupportedException();
        public EnvDTE.DTE DTE => throw new NotSupportedException();
        public EnvDTE.Document Document => throw new NotSupportedException();
        public object Selection => throw new NotSupportedException();
        public bool Linkable { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public string Caption { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public bool IsFloating { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public bool AutoHides { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.ContextAttributes ContextAttributes => throw new NotSupportedException();
        public void SetFocus() => throw new NotSupportedException();
        public void SetKind(EnvDTE.vsWindowType eKind) => throw new NotSupportedException();
        public void Detach() => throw new NotSupportedException();
        public void Attach(IntPtr lWindowHandle) => throw new NotSupportedException();
        public void Activate() => throw new NotSupportedException();
        public void Close(EnvDTE.vsSaveChanges SaveChanges) => throw new NotSupportedException();
        public void SetSelectionContainer(ref object[] Objects) => throw new NotSupportedException();
        public void SetTabPicture(object Picture) => throw new NotSupportedException();
    }

    /// <summary>
    /// The solution, which holds at most the one project opened from a template.
    /// </summary>
    public class Solution : EnvDTE.Solution, EnvDTE80.Solution2
    {
        string mProjectName;

        public bool IsOpen => mProjectName != null;

        public string GetProjectTemplate(string TemplateName, string Language)
        {
            // Gives a relative path built from the language and template name, without checking
            // that it exists, unlike the IDE, which gives the full path of an installed template.
            return Path.Combine("ProjectTemplates", Language, TemplateName);
        }

        public EnvDTE.Project AddFromTemplate(string FileName, string Destination, string ProjectName, bool Exclusive)
        {
            // Only the destination folder is created and the name recorded. The template file and
            // Exclusive are ignored, and no project files are written, unlike the IDE, which
            // creates the project from the template.
            Directory.CreateDirectory(Destination);
            mProjectName = ProjectName;
            // As the IDE does for a project made from a template, no Project object is handed back.
            return null;
        }

        public void Close(bool SaveFirst)
        {
            // SaveFirst is ignored; nothing is saved and only the recorded project name is
            // cleared.
            mProjectName = null;
        }

        public EnvDTE.DTE DTE => throw new NotSupportedException();
        public EnvDTE.DTE Parent => throw new NotSupportedException();
        public int Count => throw new NotSupportedException();
        public string FileName => throw new NotSupportedException();
        public EnvDTE.Properties Properties => throw new NotSupportedException();
        public bool IsDirty { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public string FullName => throw new NotSupportedException();
        public bool Saved { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public EnvDTE.Globals Globals => throw new NotSupportedException();
        public EnvDTE.AddIns AddIns => throw new NotSupportedException();
        public object ExtenderNames => throw new NotSupportedException();
        public string ExtenderCATID => throw new NotSupportedException();
        public EnvDTE.SolutionBuild SolutionBuild => throw new NotSupportedException();
        public EnvDTE.Projects Projects => throw new NotSupportedException();
        public EnvDTE.Project Item(object index) => throw new NotSupportedException();
        public IEnumerator GetEnumerator() => throw new NotSupportedException();
        public void SaveAs(string FileName) => throw new NotSupportedException();
        public EnvDTE.Project AddFromFile(string FileName, bool Exclusive) => throw new NotSupportedException();
        public void Open(string FileName) => throw new NotSupportedException();
        public void Remove(EnvDTE.Project proj) => throw new NotSupportedException();
        public string get_TemplatePath(string ProjectType) => throw new NotSupportedException();
        public object get_Extender(string ExtenderName) => throw new NotSupportedException();
        public void Create(string Destination, string Name) => throw new NotSupportedException();
        public EnvDTE.ProjectItem FindProjectItem(string FileName) => throw new NotSupportedException();
        public string ProjectItemsTemplatePath(string ProjectKind) => throw new NotSupportedException();
        public EnvDTE.Project AddSolutionFolder(string Name) => throw new NotSupportedException();
        public string GetProjectItemTemplate(string TemplateName, string Language) => throw new NotSupportedException();
    }
}
