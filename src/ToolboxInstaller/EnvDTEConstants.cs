using EnvDTE;

namespace ToolboxInstaller
{
    /// <summary>
    /// Holds the toolbox window kind GUID as a literal, so the window can be looked up without a
    /// constants lookup at run time.
    /// </summary>
    internal abstract class EnvDTEConstants
    {
        public const string vsWindowKindToolbox = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}";    // Defined in EnvDTE. https://docs.microsoft.com/en-us/dotnet/api/envdte.constants.vswindowkindtoolbox. Complexity required to get it without relying on EnvDTE/TestStand/VS are not worth it.
    }
}
