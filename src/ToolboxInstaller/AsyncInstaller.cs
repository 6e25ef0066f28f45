/*
 * Runs a toolbox install or uninstall for one Visual Studio version on the calling thread: the
 * constructor stores the arguments, and WaitForCompletion calls Program.InstallForSpecificVersion
 * with an OLE message filter registered around it, then returns that call's result.
 */
using System.IO;
using Microsoft.Win32;

namespace ToolboxInstaller
{
    class AsyncInstaller
    {
        int mRetval;
        string mAssemblyName;
        string mVisualStudioVersion;
        string mKeyName;
        bool mRegisterAssembly;

        public AsyncInstaller(string assemblyName, string visualStudioVersion, string keyName, bool registerAssembly)
        {            
            mAssemblyName = assemblyName;
            mVisualStudioVersion = visualStudioVersion;
            mKeyName = keyName;
            mRegisterAssembly = registerAssembly;
        }

        public int WaitForCompletion()
        {
            // This one just does this once, not with all the threads
            DoInstall();
            return mRetval;
        }

        private void DoInstall()
        {
            StreamWriter log = null;

            OleMessageFilter messageFilter = new OleMessageFilter();
            messageFilter.Register();
            // No log is passed, and the filter stays registered only for this one call.
            mRetval = Program.InstallForSpecificVersion(mAssemblyName, mVisualStudioVersion, mKeyName, mRegisterAssembly, log);
            messageFilter.Revoke();
        }
    }
}
