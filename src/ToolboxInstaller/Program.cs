using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using NationalInstruments.Internal.VSCodeGeneration;


namespace ToolboxInstaller
{
	/// <summary>
	/// Opens a throwaway C# project in the IDE so the toolbox has a project context when controls
	/// are added. Dispose closes the solution without saving and deletes the project's folder.
	/// </summary>
	internal class DummySolution : IDisposable
	{
		EnvDTE80.Solution2 m_solution;
		EnvDTE.Project m_proj;
		string m_projFullName;

		public DummySolution(EnvDTE.DTE dte)
		{
			// The temp file name only supplies a unique base name, so the file is deleted. The project
			// itself goes into a folder of that name under the temp path, which Dispose deletes.
			string tempFileName = Path.GetTempFileName();
			File.Delete(tempFileName);
			string solutionName = Path.GetFileNameWithoutExtension(tempFileName);
			string projFullName = Path.Combine(Path.GetTempPath(), solutionName);
			m_projFullName = projFullName;
			m_solution = dte.Solution as EnvDTE80.Solution2;
			// C# template for now (but toolbox controls should work for any .NET language).
			// VB template doesn't work due to Project type being missing in VB projects.
			string templatePath = m_solution.GetProjectTemplate("WindowsApplication.zip", "CSharp");	
			// Even in C# this doesn't create the same Project type as TS projects, but somehow
			// it still makes the controls available, albeit with slightly altered namespace.
			m_proj = m_solution.AddFromTemplate(templatePath, projFullName, "DummyProjectToAddTSControls", false);
		}

		public void Dispose()
		{
			if (m_solution != null)
			{
				m_solution.Close(false);		// This implicitly also removes the dummy project from .sln.
				m_solution = null;
				Directory.Delete(m_projFullName, true);
			}
			m_proj = null;
		}
	}
	class Program
	{
		private const string cTestStandCurrentUserRegKeyFullPath = "HKEY_CURRENT_USER\\Software\\National Instruments\\TestStand\\";
		private const string cTestStandCurrentUserRegKeySubPath = "Software\\National Instruments\\TestStand\\";
		private const string cToolboxTabName = "TestStand";


		/// <summary>
		/// Reads the DWORD named after the assembly file name plus the IDE version, for example
		/// "Foo.dll16.0". Any missing or non-integer value counts as not installed.
		/// </summary>
		static private bool IsVSToolBoxInstalled(string vsVersion, string keyName, string assemblyName)
		{
			bool installed = false;

			Object existingSettings = Microsoft.Win32.Registry.GetValue(cTestStandCurrentUserRegKeyFullPath + keyName, Path.GetFileName(assemblyName) + vsVersion, null);
			if (existingSettings != null && existingSettings is Int32)
			{
				installed = ((Int32)existingSettings != 0);
			}

			return installed;
		}

		static private void MarkVSToolBoxInstalled(string vsVersion, string keyName, string assemblyName)
		{
			Microsoft.Win32.Registry.SetValue(cTestStandCurrentUserRegKeyFullPath + keyName, Path.GetFileName(assemblyName) + vsVersion, 1, RegistryValueKind.DWord);
		}

		/// <summary>
		/// Sets the flag to 0 under every product-version subkey, or subkey of it, that already
		/// has it. Subkeys without the value are left untouched rather than created.
		/// </summary>
		static private void MarkVSToolBoxAsUninstalledForAllTSVersions(string vsVersion, string assemblyName)
		{
			Microsoft.Win32.RegistryKey TestStandCurrentUserKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(cTestStandCurrentUserRegKeySubPath);
			if (TestStandCurrentUserKey != null)
			{
				string desiredKey = Path.GetFileName(assemblyName) + vsVersion;
				List<string> versionSubKeyNames = new List<string>(TestStandCurrentUserKey.GetSubKeyNames());
				for (int i = 0; i < versionSubKeyNames.Count; i++)
				{
					string versionSubKeyName = versionSubKeyNames[i];
					// This assumes every subkey listed above can still be opened writable. A null
					// result here would throw in the next line.
					RegistryKey VSSubKey = TestStandCurrentUserKey.OpenSubKey(versionSubKeyName, true);
					// A key name with a sub-path after the version, such as "19.0\\Foo", holds its flag
					// in a subkey, so the subkeys are searched too.
					foreach (string subKeyName in VSSubKey.GetSubKeyNames())
					{
						versionSubKeyNames.Add(versionSubKeyName + "\\" + subKeyName);
					}
					string[] valueNames = VSSubKey.GetValueNames();
					foreach (string valueName in valueNames)
					{
						if (valueName == desiredKey)
						{
							VSSubKey.SetValue(desiredKey, 0, RegistryValueKind.DWord);
							break;
						}
					}
					VSSubKey.Close();
				}
				TestStandCurrentUserKey.Close();
			}
		}
		/// <summary>
		/// Returns null when the per-user IDE key or its documents location value is absent.
		/// Callers treat that as a failure.
		/// </summary>
		static private string GetDocumentsPathSubDirectory(string visualStudioVersion)
		{
			String documentsPathForVS = null;
			// Get the Documents dir path location (from the registry) that we'll use to store
			// the Controls dir for this particular VS version.
			Microsoft.Win32.RegistryKey vsKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(VSIntegrationDotNet.cVisualStudioBaseKeyPath + visualStudioVersion);
			if (vsKey != null)
			{
				documentsPathForVS = vsKey.GetValue(VSIntegrationDotNet.cVisualStudioDocumentsPathValueName) as String;
				vsKey.Close();
			}
			return documentsPathForVS;
		}

		/// <summary>
		/// COM automation of the IDE needs a single-threaded apartment for the message filter below
		/// to take effect.
		/// </summary>
		[STAThread]
		static int Main(String[] args)
		{
			StreamWriter log = null;
			int retval = 0;
			// The filter is registered before any IDE call so that busy rejections are retried
			// instead of failing. It is revoked in the finally block.
			OleMessageFilter messageFilter = new OleMessageFilter();
			messageFilter.Register();

			string assemblyName, visualStudioVersion, keyName;
			bool registerAssembly;

			try
			{
				// Arguments are the assembly path, the IDE version (or "AllVersions"), the
				// registry key name, and then the optional flags "unregister" and
				// "checkIfAlreadyInstalled". Any other flag returns 1.
				if (args.Length < 3 || string.IsNullOrEmpty(args[0]) || string.IsNullOrEmpty(args[1]) || string.IsNullOrEmpty(args[2]))
				{
					return 1;
				}

				assemblyName = args[0];
				visualStudioVersion = args[1];
				keyName = args[2];

				registerAssembly = true;
				bool onlyCheckIfAlreadyInstalled = false;
				for (int i = 3; i < args.Length; i++)
				{
					if (string.Equals(args[i], "unregister", StringComparison.OrdinalIgnoreCase))
					{
						registerAssembly = false;
					}
					else if (string.Equals(args[i], "checkIfAlreadyInstalled", StringComparison.OrdinalIgnoreCase))
					{
						onlyCheckIfAlreadyInstalled = true;
					}
					else
					{
						return 1;
					}
				}

				if (visualStudioVersion == "AllVersions")
				{
					// Takes the leading digits and dots of the key name as the product version.
					// For example "19.0\\Foo" gives "19.0", and a key starting with a letter gives
					// "", which selects the newest minimums.
					string tsVersion = "";
					foreach (char c in keyName) 
					{
						if (char.IsDigit(c) || c == '.')
						{
							tsVersion += c;
						}
						else
						{
							break;
						}
					}
					List<string> allVSVersions = VSIntegrationDotNet.GetAllInstalledAndSupportedVSNetDTEVersions(VSIntegrationDotNet.VSOperations.ToolboxControls, true, tsVersion);
					List<AsyncInstaller> asyncInstallerList = new List<AsyncInstaller>();

					foreach (string vsVersion in allVSVersions)
					{
						// Skips any version whose recorded state already matches the request. When
						// installing, versions marked installed are skipped; when uninstalling,
						// versions marked uninstalled are skipped.
						if (onlyCheckIfAlreadyInstalled
							&& IsVSToolBoxInstalled(vsVersion, keyName, assemblyName) == registerAssembly)
						{
							continue;
						}

						asyncInstallerList.Add(new AsyncInstaller(assemblyName, vsVersion, keyName, registerAssembly));
					}

					foreach (AsyncInstaller installer in asyncInstallerList)
					{
						// Each installer runs synchronously here, so versions are processed one
						// after another, oldest first. The exit code is the count of failed
						// versions.
						retval += installer.WaitForCompletion();
					}
				}
				else
				{
					String dteShortVersion;
					// Accepts either the release year or the DTE version number. Both are mapped
					// to the DTE number used in ProgIDs and registry paths.
					switch (visualStudioVersion)
					{
						case "2003":
						case "7.1":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2003;
							break;
						case "2005":
						case "8.0":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2005;
							break;
						// With VS2008 we switched to short version numbers for the DTE
						case "2008":
						case "9.0":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2008;
							break;
						case "2010":
						case "10.0":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2010;
							break;
						case "2012":
						case "11.0":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2012;
							break;
						case "2013":
						case "12.0":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2013;
							break;
						case "2015":
						case "14.0":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2015;
							break;
						case "2017":
						case "15.0":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2017;
							break;
						case "2019":
						case "16.0":
							dteShortVersion = VSIntegrationDotNet.cVisualStudioVersion_2019;
							break;
						default:
							return 1;
					}

					if (onlyCheckIfAlreadyInstalled
						&& IsVSToolBoxInstalled(dteShortVersion, keyName, assemblyName) == registerAssembly)
					{
						return 0;
					}

					// The log stays null throughout.
					retval = InstallForSpecificVersion(assemblyName, dteShortVersion, keyName, registerAssembly, log);
				}
			}
			catch (Exception)
			{
				retval = 1;
			}
			finally
			{
				messageFilter.Revoke();
			}

			return retval;
		}

		/// <summary>
		/// Starts the IDE for one version, rebuilds the toolbox tab, and records the result in the
		/// registry. Returns 0 on success or skip, and 1 on failure. The IDE is always quit in
		/// finally.
		/// </summary>
		public static int InstallForSpecificVersion(string assemblyName, string visualStudioVersion, string keyName, bool registerAssembly, StreamWriter log)
		{
			object oldSettingsValue = null;
			bool needToRestoreSettings = false;
			string visualStudioKeyPath = String.Empty;

			EnvDTE.DTE dte = null;
			int retval = 0;
			try
			{
				visualStudioKeyPath = VSIntegrationDotNet.cVisualStudioBaseKeyPath + visualStudioVersion;
				string dteProgID = VSIntegrationDotNet.cVisualStudioDTEProgIDBase + visualStudioVersion;
				using (RegistryKey visualStudioKey = Registry.CurrentUser.OpenSubKey(visualStudioKeyPath, true))
				{
					if (visualStudioKey == null)
					{
						// An IDE version with no per-user settings key is skipped as a success,
						// not reported as an error.
						return 0;
					}
					if (visualStudioVersion == VSIntegrationDotNet.cVisualStudioVersion_2005)
					{
						// for VS2005, we want to disable the "VS running as Admin" dialog
						oldSettingsValue = visualStudioKey.GetValue(VSIntegrationDotNet.cShowDialogRegKeyValue);
						visualStudioKey.SetValue(VSIntegrationDotNet.cShowDialogRegKeyValue, 0, RegistryValueKind.DWord);
						// The original value is remembered so that the finally block can restore
						// it, or delete it if it was absent.
						needToRestoreSettings = true;
					}
				}

				dte = VSIntegrationDotNet.CreateDTE(dteProgID) as EnvDTE.DTE;
				if (dte == null)
				{
					throw new InvalidOperationException();
				}

				EnvDTE.Window toolbox = dte.Windows.Item(EnvDTEConstants.vsWindowKindToolbox);
				if (toolbox == null)
					return 1;

				EnvDTE.ToolBoxTabs tabs = ((EnvDTE.ToolBox)toolbox.Object).ToolBoxTabs;

				// Versions at or above 12.0, plus 7.1, use the direct toolbox automation path. The
				// versions in between use the Controls-folder path in the else branch.
				bool isGreaterThanOrEqualTo2013 = (new System.Version(visualStudioVersion)).CompareTo(new System.Version(VSIntegrationDotNet.cVisualStudioVersion_2013)) >= 0;
				if (visualStudioVersion == VSIntegrationDotNet.cVisualStudioVersion_2003 || isGreaterThanOrEqualTo2013)
				{
					// Opens the Properties window first, which the direct path relies on before
					// the toolbox tab is accessed.
					dte.ExecuteCommand("View.PropertiesWindow", "");
					EnvDTE.ToolBoxTab tab = null;
					foreach (EnvDTE.ToolBoxTab t in tabs) 
						if (t.Name == cToolboxTabName)
						{
							tab = t;
							break;
						}
                    // Basically re-add the TestStand toolbox tab
                    if (tab == null)
                    {
                        tab = tabs.Add(cToolboxTabName);
                    }

					if (tab == null)
					{
						return 1;
					}

					tab.Activate();

					// When a toolbox item is removed using 'tab.ToolBoxItems.Remove(...)', it just slides the controls left,
					// 'tab.ToolBoxItems.Count' doesn't decrease and 'ToolBoxItem.Name' remains the same, it's like it's an invisible control.
					// So we delete all the controls, except for the implict "Pointer" one, which can't be deleted using ToolBoxItem.Delete()
					{						
						List<EnvDTE.ToolBoxItem> controlsToDelete = new List<EnvDTE.ToolBoxItem>();
						foreach (EnvDTE.ToolBoxItem c in tab.ToolBoxItems)
						{							
							// Pointer cannot be deleted, so it is kept. Everything else is deleted
							// rather than removed, because removed items stay as invisible
							// entries.
							if (c.Name != "Pointer")
							{
								controlsToDelete.Add(c);
							}
						}
						foreach (EnvDTE.ToolBoxItem c in controlsToDelete)
						{
							c.Delete();
						}

						if (registerAssembly)
						{
							DummySolution dummySolution = null;
							try
							{
								// only need to create the dummy solution, which results in the vbproject for a .ts project type being loaded
								if (isGreaterThanOrEqualTo2013)
								{
									dummySolution = new DummySolution(dte);

									// don't know why, but we need to activate the tab again after creating a dummy project, otherwise the controls won't be added to the tab
									tab.Activate();
								}

								// The item is added as a .NET component from the assembly path,
								// under the name of the tab.
								tab.ToolBoxItems.Add(cToolboxTabName, assemblyName, EnvDTE.vsToolBoxItemFormat.vsToolBoxItemFormatDotNETComponent);
							}
							finally
							{
								if (dummySolution != null)
								{
									dummySolution.Dispose();
								}
							}

							// The flag is recorded only if adding the item did not throw. An
							// exception would skip this and set the return value to 1 through the
							// outer catch.
							MarkVSToolBoxInstalled(visualStudioVersion, keyName, assemblyName);
						}
						else
						{
							tab.Delete();
							// Uninstall clears the flag for every product version, not only the
							// key given on the command line.
							MarkVSToolBoxAsUninstalledForAllTSVersions(visualStudioVersion, assemblyName);
						}
					}
				}
				else
				{
					// Install .DLL in Controls folder of Documents for that version of visual studio.
					if (Directory.Exists(Directory.GetParent(assemblyName).FullName))
					{
						// If there already exists a custom control tab with our name,
						// remove it.
						List<EnvDTE.ToolBoxTab> tabsToDelete = new List<EnvDTE.ToolBoxTab>();
						// Deletes every tab with the name, since duplicate tabs of the same name
						// can exist.
						foreach (EnvDTE.ToolBoxTab t in tabs) 
							if (t.Name == cToolboxTabName)
								tabsToDelete.Add(t);

						// NOTE:  This should not be needed we should only have one custom tab in
						// the toolbox with our tab name, however there seem to have been some cases
						// where multiple tabs with our same name were added via some VS automation
						// we do.
						foreach (EnvDTE.ToolBoxTab t in tabsToDelete) 
							t.Delete();

						// The flag is cleared before reinstalling, so a failure later in this
						// branch leaves the version marked as not installed.
						MarkVSToolBoxAsUninstalledForAllTSVersions(visualStudioVersion, assemblyName);
						if (!registerAssembly)
						{
							return 0;
						}
						else
						{
							string documentsPathForVS = GetDocumentsPathSubDirectory(visualStudioVersion);
							if (documentsPathForVS == null)
							{
								return 1;
							}
							// Use the Controls subfolder in the VS directory now.
							DirectoryInfo newDir = null;
							DirectoryInfo createdDir = null;
							if (!Directory.Exists(documentsPathForVS))
							{
								newDir = Directory.CreateDirectory(documentsPathForVS);
							}
							// The Controls subfolder is the one the community-controls command
							// scans. newDir ends up as this folder whether or not it was just
							// created.
							documentsPathForVS += "\\Controls";
							if (!Directory.Exists(documentsPathForVS))
							{
								newDir = Directory.CreateDirectory(documentsPathForVS);
							}
							if (newDir == null)
							{
								newDir = new DirectoryInfo(documentsPathForVS);
							}
							// Add a new Custom Controls tab and tell it to locate all the controls
							// in the directory.
							// create the TestStand subdirectory if it doesn't exist, overwrite any existing dll

							createdDir = newDir.CreateSubdirectory(cToolboxTabName);
							FileInfo fi = new FileInfo(assemblyName);
							// The assembly copy overwrites any earlier copy. The command below
							// then imports everything in the folder into the toolbox.
							fi.CopyTo(createdDir.FullName + "\\" + fi.Name, true);

							dte.ExecuteCommand("Tools.InstallCommunityControls", "");

							foreach (FileInfo file in createdDir.GetFiles())
							{
								// Read-only flags are cleared on the files and the folder so the
								// recursive delete below can succeed.
								if ((file.Attributes & System.IO.FileAttributes.ReadOnly) != 0)
								{
									file.Attributes = System.IO.FileAttributes.Normal;
								}
							}

							if ((createdDir.Attributes & System.IO.FileAttributes.ReadOnly) != 0)
							{
								createdDir.Attributes = createdDir.Attributes & ~System.IO.FileAttributes.ReadOnly;
							}
							// If we fail to delete the directory, do not continue
							// doing so may result in deleting custom control assemblies we do not own.
							try
							{
								// Only the TestStand subfolder is deleted. If the delete fails,
								// the version is left unmarked rather than reporting an error.
								createdDir.Delete(true);
								MarkVSToolBoxInstalled(visualStudioVersion, keyName, assemblyName);
							} catch(IOException) {
									// do not treat this an error, if it fails to delete
									// don't worry, a future install will clear it's own
									// directoy.
							}
							catch (System.Security.SecurityException)
							{
									// N.B. this shouldn't happen, if we make it this far
									// we should be able to delete stuff in this directory.
									// If not, it will be cleared out on the next install.
							}
						}
					}
				}
			}
			catch (Exception)
			{
				retval = 1;
			}
			finally
			{
				if (dte != null)
				{
					// Quit runs before the registry setting is restored, so the admin dialog stays
					// suppressed for the whole session.
					dte.Quit();
					dte = null;
				}

				if (needToRestoreSettings)
				{
					using (RegistryKey visualStudioKey = Registry.CurrentUser.OpenSubKey(visualStudioKeyPath, true))
					{
						if (visualStudioKey != null)
						{
							if (oldSettingsValue != null)
							{
								visualStudioKey.SetValue(VSIntegrationDotNet.cShowDialogRegKeyValue, oldSettingsValue);
							}
							else
							{
								visualStudioKey.DeleteValue(VSIntegrationDotNet.cShowDialogRegKeyValue, false);
							}
						}
					}
				}
			}
			return retval;
		}
	}
}
