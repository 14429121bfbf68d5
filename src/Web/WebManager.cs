/*
 * Runs maintenance tasks for one web application whose directories and switches come from the
 * Command passed in. It merges scattered .config files into web.config and takes the web offline
 * or online with app_offline.htm and a generated offline web.config. It also registers or removes
 * the IIS application and precompiles the web with ClientBuildManager, turning the nested
 * CallBack's collected diagnostics into a pass or fail. Many operations check Command.WhatIf and
 * only report what they would change. File writes and deletes that go through TryAction are
 * retried before they fail. GetRootDirectory and GetAlias derive the content folder and the IIS
 * alias used by both IIS setup and precompilation.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Compilation;
using Microsoft.Web.Administration;
using NuGet.Packaging;

using GalmeZo.Common;
using GalmeZo.Database;
using GalmeZo.Web.Common;
using GalmeZo.Web.Config;

namespace GalmeZo.Web
{
    /// <summary>
    /// Keeps only the command and the output sink it is given; the maintenance page and web.config
    /// paths are recomputed from Command.WebDirectory on every access.
    /// </summary>
    public class WebManager
    {
        /// <summary>
        /// Site name looked up by name when IIS has more than one site in InitializeIIS, and always
        /// in CleanupIIS.
        /// </summary>
        private const string DEFAULT_WEB_SITE = "Default Web Site";
        private const string CONFIG_FILE_EXTENSION = ".config";
        private const string ROOT_VIRTUAL_DIRECTORY = "/";
        private Command Command { get; }
        private IOutput Output { get; }

        /// <summary>
        /// ASP.NET serves app_offline.htm in place of the application while the file exists in the
        /// application root, so IsWebOnline and the offline/online methods use the file's presence
        /// as the web's state.
        /// </summary>
        private string MaintenanceFilePath
        {
            get
            {
                return Path.Combine(Command.WebDirectory, "app_offline.htm");
            }
        }

        private string WebConfigPath
        {
            get
            {
                return Path.Combine(Command.WebDirectory, "web.config");
            }
        }

        /// <summary>
        /// Both arguments are required because every operation reads settings from the command and
        /// reports through the output.
        /// </summary>
        public WebManager(Command command, IOutput output)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            Command = command;
            Output = output;
        }

        /// <summary>
        /// The printed message only reflects Command.WhatIf; the actual suppression of writes
        /// happens inside the merge and delete that BuildWebConfigInternal calls.
        /// </summary>
        public void BuildWebConfig()
        {
            BuildWebConfigInternal();
            Output.Print(Command.WhatIf ? WebConfigPath + " would be updated." :  WebConfigPath + " updated.");
        }

        /// <summary>
        /// A missing web.config is a no-op; a delete that fails is retried by TryAction and then
        /// rethrown with the file name in the message.
        /// </summary>
        public void RemoveWebConfig()
        {
            if (File.Exists(WebConfigPath))
            {
                TryAction(() => File.Delete(WebConfigPath), "Deleting file '" + WebConfigPath + "' failed.");
            }
        }

        /// <summary>
        /// Collects the config files two folder levels below the web directory, appends app.config
        /// last when present, and merges them into web.config. When no input exists the old
        /// web.config is removed instead of being left from an earlier merge. Any failure is
        /// rethrown as a new Exception carrying only the original message text.
        /// </summary>
        public void BuildWebConfigInternal()
        {
            try
            {
                var configFiles = GetConfigFiles(new DirectoryInfo(Command.WebDirectory));

                var appConfigFile = Path.Combine(Command.WebDirectory, "app.config");

                if (File.Exists(appConfigFile))
                {
                    configFiles.Add(appConfigFile);
                }

                if (configFiles.Count > 0)
                {
                    ConfigFileMerger.Merge(configFiles, WebConfigPath, Command.WhatIf);
                }
                else
                {
                    DeleteWebConfig(WebConfigPath);
                }
            }
            catch (Exception exception)
            {
                throw new Exception("Building web.config failed. Reason: " + exception.Message);
            }
        }

        /// <summary>
        /// Precompiles the web rooted at the content folder of strWebDirectory under the IIS
        /// virtual path strVirtualDirectory. The manifest option only narrows which diagnostics
        /// count as errors, and the full-compilation switch decides whether unrelated component
        /// folders are excluded. The method throws when any error remains, after printing an
        /// optional summary, and otherwise reports the warning counts.
        /// </summary>
        public void PrecompileWeb(string strWebDirectory, string strVirtualDirectory, bool bShowErrorSummary, bool bExecuteFullCompilation)
        {
            if (string.IsNullOrEmpty(strWebDirectory))
            {
                // An empty directory falls back to the working directory, which GetRootDirectory
                // then turns into the content folder.
                strWebDirectory = Command.WorkingDirectory;
            }
            Output.Print(OutputLevel.Info, "Analysing web '" + strWebDirectory + "' for precompilation.");
            string strRootDirectory = GetRootDirectory(strWebDirectory);
            if (string.IsNullOrEmpty(strVirtualDirectory))
            {
                // The message names the resolved root directory, since that is the location the
                // missing virtual path would belong to.
                throw new Exception("No application found for directory " + strRootDirectory + ".");
            }
            CallBack callback = new CallBack(Output);
            // With a manifest, only files whose source starts with Web\ are counted as this
            // component's files. Example: source Web\Foo\Bar.ascx, root C:\app\Web and virtual
            // /app give C:\app\Web\Foo\Bar.ascx and /app/Foo/Bar.ascx. With virtual "/" the prefix
            // trims to empty, giving /Foo/Bar.ascx. Substring(4) strips the Web\ prefix.
            // Diagnostics outside these paths are later downgraded to warnings by CallBack.
            if (Command.WithManifest)
            {
                Output.Print(OutputLevel.Trace, "Using manifest file to exclude files.");
                // filter major component files to build
                var localFiles = ManifestHelper.GetManifest(ManifestHelper.GetManifestFile(Command.WorkingDirectory)).Files;
                var files = localFiles.Where(f => f.Source.StartsWith("Web\\")).ToArray();
                if (files.Any())
                {
                    Output.Print(OutputLevel.Trace, "Configure the entries " + string.Join(", ", files.Select(f => f.Source)) + ".");
                    callback.PhysicalPathes = files.Select(f => Path.Combine(strRootDirectory, f.Source.Substring(4))).ToArray();
                    callback.VirtualPathes = files.Select(f => ("/" + strVirtualDirectory.Trim('/')).TrimEnd('/') + "/" + f.Source.Substring(4).Replace("\\", "/")).ToArray();
                }
                else
                {
                    Output.Print(OutputLevel.Trace, "No entries in manifest found to configure.");
                }
            }
            else
            {
                Output.Print(OutputLevel.Trace, "Not using manifest file to exclude files.");
            }
            ClientBuildManagerParameter clientBuildManagerParameter = new ClientBuildManagerParameter();
            // For a partial build the component name is the virtual path without slashes, for
            // example /SysXReport gives SysXReport, and GetExcludeDirectories uses it to keep only
            // that component's folders in the build.
            if (!bExecuteFullCompilation)
            {
                Output.Print(OutputLevel.Trace, "Run precompilation not as full compilation.");
                IList<string> excludedVirtualPathes = GetExcludeDirectories(strRootDirectory, strVirtualDirectory.Replace("/", string.Empty)).ToList();
                clientBuildManagerParameter.ExcludedVirtualPaths.AddRange(excludedVirtualPathes);
                Output.Print(OutputLevel.Trace, "Excluded virtual pathes: " + string.Join(", ", excludedVirtualPathes) + ".");
            }
            else
            {
                Output.Print(OutputLevel.Trace, "Run precompilation as full compilation.");
            }
            Output.Print(OutputLevel.Info, "Start precompiling...");
            // A null physical path leaves ClientBuildManager to resolve the application from the
            // virtual path through IIS. This is chosen for the root application or when IIS
            // already maps the root directory; otherwise the folder is given explicitly.
            string physicalApplicationPath = (strVirtualDirectory == "/" || this.IsApplicationInitialisedInIIS(strRootDirectory)) ? null : strRootDirectory;
            using (ClientBuildManager clientBuildManager = new ClientBuildManager(strVirtualDirectory, physicalApplicationPath, null, clientBuildManagerParameter))
            {
                try
                {
                    // An exception from the precompiler is printed and fails the precompilation.
                    clientBuildManager.PrecompileApplication(callback);
                }
                catch (Exception exception)
                {
                    Output.Print(OutputLevel.Error, "Precompilation error: " + exception.Message);
                    // Rethrowing with throw keeps the precompiler's original exception and stack
                    // after the message has been printed.
                    throw;
                }
            }
            // Only errors fail the build; warnings, including diagnostics CallBack downgraded
            // because they lie outside the manifest paths, are just counted in the final message.
            if (callback.HasErrors)
            {
                // The summary only repeats what CallBack already printed as each diagnostic
                // arrived; the exception below is raised whether or not it is shown.
                if (bShowErrorSummary)
                {
                    if (callback.ParseErrors.Any())
                    {
                        Output.Print(OutputLevel.Error, "Parse errors for web '" + strRootDirectory + "':");
                        foreach (System.Web.ParserError parserError in callback.ParseErrors)
                        {
                            Output.Print(OutputLevel.Error, string.Format("Parse error for '{0}' (Line {1}): {2}", new object[]
                            {
                                parserError.VirtualPath,
                                parserError.Line,
                                parserError.ErrorText
                            }));
                        }
                    }
                    if (callback.CompileErrors.Any())
                    {
                        Output.Print(OutputLevel.Error, "Compile errors for web '" + strRootDirectory + "':");
                        foreach (CompilerError compilerError in callback.CompileErrors)
                        {
                            Output.Print(OutputLevel.Error, string.Format("Compile error for '{0}' (Line {1}, Column {2}, Error-Number {3}): {4}", new object[]
                            {
                                compilerError.FileName,
                                compilerError.Line,
                                compilerError.Column,
                                compilerError.ErrorNumber,
                                compilerError.ErrorText
                            }));
                        }
                    }
                }
                throw new Exception(string.Format("Precompile web '{0}' failed with {1} compile errors, {2} parse errors, {3} compile warnings and {4} parse warnings.", new object[]
                {
                    strRootDirectory,
                    callback.CompileErrors.Count,
                    callback.ParseErrors.Count,
                    callback.CompileWarnings.Count,
                    callback.ParseWarnings.Count
                }));
            }
            Output.Print(OutputLevel.Info, string.Format("Precompile web '{0}' finished with {1} compile and {2} parse warnings.", strRootDirectory, callback.CompileWarnings.Count, callback.ParseWarnings.Count));
        }

        public void InitializeIIS(string strDirectory, string strHostURL)
        {
            // Trailing characters that are invalid in paths are trimmed before GetFullPath, which
            // would otherwise reject them.
            strDirectory = string.IsNullOrEmpty(strDirectory) ? Command.WorkingDirectory : Path.GetFullPath(strDirectory.TrimEnd(Path.GetInvalidPathChars()));
            string strRootDirectory = GetRootDirectory(strDirectory);
            string strAlias = GetAlias(strRootDirectory);
            string fullQualifiedHostUrl;
            if (String.IsNullOrWhiteSpace(strHostURL))
            {
                fullQualifiedHostUrl = "http://localhost" + strAlias;
            }
            else
            {
                fullQualifiedHostUrl = strHostURL.TrimEnd('/') + strAlias;
            }
            // print url
            Output.Print(new Tuple<string, string>("URL", fullQualifiedHostUrl));

            // The server configuration is opened by this machine's own name, and disposing the
            // manager releases it.
            using (ServerManager mgr = ServerManager.OpenRemote(System.Environment.MachineName.ToLower()))
            {
                // With a single site that site is used whatever its name; with several, the site
                // must be named Default Web Site.
                Site site = mgr.Sites.Count > 1 ? mgr.Sites[DEFAULT_WEB_SITE] : mgr.Sites[0];
                if(site == null)
                { 
                    throw new Exception("Site '" + DEFAULT_WEB_SITE + "' not found.");
                }
                // An alias that already exists ends the call without touching its pool or database
                // login, so repeating the call changes nothing.
                if (site.Applications[strAlias] != null)
                {
                    return;
                }
                if (Command.WhatIf)
                {
                    Output.Print("Creating virtual directory '" + strAlias + "' for directory '" + strRootDirectory + "' should be OK.");
                }
                else
                {
                    var application = site.Applications.Add(strAlias, strRootDirectory);

                    string strApplicationName = string.Empty;
                    // strApplicationName stays empty outside the Blazor branch, which is what
                    // keeps the database login below limited to Blazor applications.
                    if (Command.TargetFramework == TargetFramework.Blazor)
                    {
                        strApplicationName = strAlias.Replace("/", string.Empty);
                        InitializeBlazorApplication(strApplicationName, strRootDirectory, mgr, application);
                    }

                    // The database login is created only after the IIS changes have been
                    // committed.
                    mgr.CommitChanges();

                    if (!string.IsNullOrEmpty(strApplicationName))
                    {
                        var databaseManager = new DatabaseManager(Command, Output);
                        databaseManager.CreateApplicationPoolLogin(strApplicationName);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the IIS application for the directory's alias from Default Web Site, or only
        /// reports it under WhatIf. An alias that is not registered is silently ignored, and the
        /// directory is normalized the same way as in InitializeIIS.
        /// </summary>
        public void CleanupIIS(string strDirectory)
        {
            if (string.IsNullOrEmpty(strDirectory))
            {
                strDirectory = Command.WorkingDirectory;
            }
            strDirectory = Path.GetFullPath(strDirectory);
            string strRootDirectory = GetRootDirectory(strDirectory);
            string strAlias = GetAlias(strRootDirectory);
            using (ServerManager mgr = ServerManager.OpenRemote(System.Environment.MachineName.ToLower()))
            {
                Site site = mgr.Sites[DEFAULT_WEB_SITE];
                if (site == null)
                {
                    throw new Exception("Site '" + DEFAULT_WEB_SITE + "' not found.");
                }
                var application = site.Applications[strAlias];
                if(application != null)
                {
                    if (!Command.WhatIf)
                    {
                        site.Applications.Remove(application);
                        mgr.CommitChanges();
                        Output.Print("Virtual directory http://localhost" + strAlias + " removed.");
                    }
                    else
                    {
                        Output.Print("Virtual directory http://localhost" + strAlias + " can be removed.");
                    }
                }
            }
        }

        /// <summary>
        /// Parses the key-value text and writes it through the serializer, which reports the file
        /// path it used. Unlike UpdateIndivConfig, an empty set of values is passed on rather than
        /// rejected.
        /// </summary>
        public void CreateIndivConfig(string strValues, string strComment)
        {
            var values = IndivConfig.ParseKeyValuePairs(strValues);
            var serializer = new IndivConfigSerializer(Command);
            var strConfigFile = serializer.Write(values, strComment, true);
            Output.Print(Command.WhatIf ? "Indiv config file '" + strConfigFile + "' can be created." : "Indiv config file '" + strConfigFile + "' created.");
        }

        public void UpdateIndivConfig(string strValues, string strComment)
        {
            var updatedValues = IndivConfig.ParseKeyValuePairs(strValues);
            // An update without any key-value pairs is refused before the serializer is created,
            // so no file is written.
            if (updatedValues == null || updatedValues.Count == 0)
            {
                throw new Exception("No content specified for indiv config file.");
            }
            var serializer = new IndivConfigSerializer(Command);
            var strConfigFile = serializer.Write(updatedValues, strComment, true);
            Output.Print(Command.WhatIf ? "Indiv config file '" + strConfigFile + "' can be updated." : "Indiv config file '" + strConfigFile + "' updated.");
        }

        /// <summary>
        /// Fails when the indiv config file is missing; otherwise each stored key and value is
        /// printed as a pair.
        /// </summary>
        public void GetIndivConfig()
        {
            IndivConfigSerializer serializer = new IndivConfigSerializer(Command);
            if (!File.Exists(serializer.IndivConfigFile))
            {
                throw new Exception("Indiv config file '" + serializer.IndivConfigFile + "' doesn't exist.");
            }
            var values = serializer.Read();
            Output.Print(values.Select(s => new Tuple<string, string>(s.Key, s.Value)).ToArray());
        }

        public bool IsWebOnline()
        {
            return !File.Exists(MaintenanceFilePath);
        }

        /// <summary>
        /// Removes the maintenance page and then rebuilds web.config from its parts, replacing the
        /// offline web.config written by TakeWebOffline. Under WhatIf the page stays and the merge
        /// only reports. Without a page nothing is changed at all.
        /// </summary>
        public void TakeWebOnline()
        {
            if (!File.Exists(MaintenanceFilePath))
            {
                Output.Print(OutputLevel.Info, "No maintenance page found in web directory '" + Command.WebDirectory + "'. The web seems to be online.");
            }
            else
            {
                if (!Command.WhatIf)
                {
                    TryAction(() => File.Delete(MaintenanceFilePath), "Deleting file '" + MaintenanceFilePath + "' failed.");
                }

                BuildWebConfigInternal();

                Output.Print(OutputLevel.Info, "The web '" + Command.WebDirectory + "' is online.");
            }
        }

        /// <summary>
        /// Does nothing when the maintenance page already exists, so a second call leaves
        /// web.config alone. Otherwise it places a custom or built-in maintenance page, fills in
        /// its message, writes the offline web.config, and optionally restarts the application
        /// pool.
        /// </summary>
        public void TakeWebOffline(string strOperation, string strTaskId)
        {
            if (File.Exists(MaintenanceFilePath))
            {
                Output.Print(OutputLevel.Info, "Maintenance page found in web directory '" + Command.WebDirectory + "'. The web is already offline.");
                return;
            }

            if (!Command.WhatIf)
            {
                // A page found in the web directory is copied over app_offline.htm; otherwise the
                // page embedded in this assembly is written.
                string customMaintenancePage = GetMaintanencePageSource();
                if (customMaintenancePage != null)
                {
                    TryAction(() => File.Copy(customMaintenancePage, MaintenanceFilePath, true), "Creating maintanence page '" + MaintenanceFilePath + "' failed.");
                }
                else
                {
                    CreateDefaultMaintenancePage();
                }
                // The text replacement reads the page just written, so it must follow the copy or
                // create step and is skipped under WhatIf, where no page exists.
                ReplaceMaintenanceText();
            }

            // Runs under WhatIf as well, because CreateOfflineWebConfig checks WhatIf itself and
            // then only reports.
            CreateOfflineWebConfig(strOperation, strTaskId);

            if (Command.RestartAppPool)
            {
                // A failed restart is only a warning, so the web still counts as offline once the
                // page and config are in place.
                try
                {
                    if (!string.IsNullOrEmpty(Command.WebDirectory) && Directory.Exists(Command.WebDirectory))
                    {
                        var appPool = new IISAppPool(Command, Output);
                        appPool.Restart();
                    }
                }
                catch (Exception exception)
                {
                    Output.Print(OutputLevel.Warning, "Restarting of the application pool for the web '" + Command.WebDirectory + "' failed. Reason: " + exception.Message);
                }
            }
            else
            {
                Output.Print(OutputLevel.Trace, "Restarting of the application pool for the web '" + Command.WebDirectory + "' isn't demanded.");
            }

            Output.Print(OutputLevel.Info, "The web '" + Command.WebDirectory + "' is offline.");

        }

        /// <summary>
        /// Restarts the pool only when the web directory is set and exists. Failures are printed as
        /// warnings and not thrown, like the optional restart in TakeWebOffline.
        /// </summary>
        public void RestartApplicationPool()
        {
            try
            {
                if (!string.IsNullOrEmpty(Command.WebDirectory) && Directory.Exists(Command.WebDirectory))
                {
                    var appPool = new IISAppPool(Command, Output);
                    appPool.Restart();
                }
            }
            catch (Exception exception)
            {
                Output.Print(OutputLevel.Warning, "Restarting of the application pool for the web '" + Command.WebDirectory + "' failed. Reason: " + exception.Message);
            }
        }

        /// <summary>
        /// Cleans each directory in the converted input list through DirectoryHelper. The action
        /// progress advances once even for an empty list, and the step progress is sized to the
        /// directory count. Example: three directories print 3 directories cleaned up, and one
        /// prints 1 directory cleaned up.
        /// </summary>
        public void CleanupDirectories(string strInput)
        {
            var directories = Command.ConvertToList(strInput);

            // cleanup action has one progress step
            Command.Progress[ProgressType.Action].Increase();

            if (directories.Length == 0)
            {
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No directories specified to clean up.");
                return;
            }
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], string.Format("Cleaning up {0} directories...", directories.Length));

            // each directory is a step of cleanup
            Command.Progress[ProgressType.Step].Initialize(directories.Length);

            foreach (var directory in directories)
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, "Cleaning up directory '" + directory + "'...");

                DirectoryHelper.CleanUpDirectory(directory, Command, Output);

                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], "Cleaned up directory '" + directory + "'.");
            }

            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], string.Format("{0} director{1} cleaned up.", directories.Length, directories.Length > 1 ? "ies" : "y"));

        }

        public bool ExistsWebConfig()
        {
            return File.Exists(WebConfigPath);
        }

        /// <summary>
        /// Only the last-write time changes; the content stays the same, and a missing web.config
        /// is left missing.
        /// </summary>
        public void TouchWebConfig()
        {
            if (File.Exists(WebConfigPath))
            {
                File.SetLastWriteTime(WebConfigPath, DateTime.Now);
            }
        }

        #region Helper

        /// <summary>
        /// Puts the new application into its own pool named after the alias and makes sure its root
        /// virtual directory points at the root directory. The case-insensitive comparison avoids
        /// rewriting a path that differs only in letter case. Nothing is saved here; the caller
        /// commits the changes.
        /// </summary>
        private void InitializeBlazorApplication(string strApplicationName, string strRootDirectory, ServerManager mgr, Application application)
        {
            Output.Print("Creating IIS Application Pool '" + strApplicationName + "' for directory '" + strRootDirectory + "'");

            // create app pool
            var appPool = CreateApplicationPool(mgr, strApplicationName);

            // set the app pool for application
            application.ApplicationPoolName = appPool.Name;

            // now check if an virtual directory with path / exists
            var virtualDirectory = application.VirtualDirectories.FirstOrDefault(d => d.Path == "/");
            if (virtualDirectory != null)
            {
                if (!virtualDirectory.PhysicalPath.Equals(strRootDirectory, StringComparison.OrdinalIgnoreCase))
                {
                    virtualDirectory.PhysicalPath = strRootDirectory;
                }
            }
            else
            {
                application.VirtualDirectories.Add("/", strRootDirectory);
            }
        }

        /// <summary>
        /// An existing pool with exactly this name, compared case-sensitively, is reused as is
        /// without being reconfigured. Only a newly created pool gets runtime v4.0 and the
        /// integrated pipeline.
        /// </summary>
        private ApplicationPool CreateApplicationPool(ServerManager serverManager, string strAlias)
        {
            // first check for existing application pool
            var appPool = serverManager.ApplicationPools.FirstOrDefault(a => a.Name == strAlias);
            if (appPool != null)
            {
                return appPool;
            }

            // second create new application pool
            appPool = serverManager.ApplicationPools.Add(strAlias);
            appPool.ManagedRuntimeVersion = "v4.0";
            appPool.ManagedPipelineMode = ManagedPipelineMode.Integrated;
            return appPool;
        }


        /// <summary>
        /// Loads the offline web.config embedded in this assembly and fills in the operation and
        /// task id, using Unknown when either is blank. SecurityElement.Escape makes the values
        /// XML-safe, for example A&amp;B becomes A&amp;amp;B. A missing resource throws even under
        /// WhatIf, since the check comes before the WhatIf branch.
        /// </summary>
        private void CreateOfflineWebConfig(string strOperation, string strTaskId)
        {
            string strContent;
            Assembly assembly = Assembly.GetExecutingAssembly();
            var strOfflineWebConfig = "GalmeZo.Web.Maintenance.OfflineWeb.config";
            using (var stream = assembly.GetManifestResourceStream(strOfflineWebConfig))
            {
                if (stream == null)
                {
                    throw new Exception("Offline web.config not found.");
                }
                using (var reader = new StreamReader(stream))
                {
                    strContent = reader.ReadToEnd();
                    strContent = strContent.Replace("APPCENTER_OPERATION_VALUE", string.IsNullOrWhiteSpace(strOperation) ? "Unknown" : System.Security.SecurityElement.Escape(strOperation));
                    strContent = strContent.Replace("APPCENTER_TASKID_VALUE", string.IsNullOrWhiteSpace(strTaskId) ? "Unknown" : System.Security.SecurityElement.Escape(strTaskId));
                    if (!Command.WhatIf)
                    {
                        Output.Print(OutputLevel.Info, "Creating offline web.config '" + WebConfigPath + "'...");
                        TryAction(() => File.WriteAllText(WebConfigPath, strContent, Encoding.UTF8), "Creating offline web.config '" + WebConfigPath + "' failed.");
                    }
                    else
                    {
                        Output.Print(OutputLevel.Info, "Would creating offline web.config '" + WebConfigPath + "'.");
                    }
                }
            }
        }

        /// <summary>
        /// Looks for a custom maintenance page in this order: Indiv\Maintenance.html,
        /// Indiv\Maintenance.htm, Maintenance.html, then Maintenance.htm in the web directory. The
        /// first existing file wins, and null means none exists.
        /// </summary>
        private string GetMaintanencePageSource()
        {
            string strMaintanencePageName = "Maintenance";
            string strHtmlExtension = ".html";
            string strHtmExtension = ".htm";
            string strMaintenancePage = Path.Combine(Command.WebDirectory, "Indiv", strMaintanencePageName + strHtmlExtension);
            if (!File.Exists(strMaintenancePage))
            {
                strMaintenancePage = Path.Combine(Command.WebDirectory, "Indiv", strMaintanencePageName + strHtmExtension);
            }
            if (!File.Exists(strMaintenancePage))
            {
                strMaintenancePage = Path.Combine(Command.WebDirectory, strMaintanencePageName + strHtmlExtension);
            }
            if (!File.Exists(strMaintenancePage))
            {
                strMaintenancePage = Path.Combine(Command.WebDirectory, strMaintanencePageName + strHtmExtension);
            }
            if (!File.Exists(strMaintenancePage))
            {
                strMaintenancePage = null;
            }
            return strMaintenancePage;
        }

        /// <summary>
        /// Fallback used when no custom page exists; throws if the page is not embedded in this
        /// assembly, so TakeWebOffline stops before writing the offline web.config.
        /// </summary>
        private void CreateDefaultMaintenancePage()
        {
            string strContent;
            Assembly assembly = Assembly.GetExecutingAssembly();
            var strMaintenancePage = "GalmeZo.Web.Maintenance.app_offline.htm";
            using (var stream = assembly.GetManifestResourceStream(strMaintenancePage))
            {
                if (stream == null)
                {
                    throw new Exception("Maintenance page not found.");
                }
                using (var reader = new StreamReader(stream))
                {
                    strContent = reader.ReadToEnd();
                    // create maintenance page into root directory
                    TryAction(() => File.WriteAllText(MaintenanceFilePath, strContent, Encoding.UTF8), "Creating maintanence page '" + MaintenanceFilePath + "' failed.");
                }
            }
        }

        /// <summary>
        /// Every occurrence of {Message} is replaced, whether the page came from the web directory
        /// or from the embedded default.
        /// </summary>
        private void ReplaceMaintenanceText()
        {
            string strContent = File.ReadAllText(MaintenanceFilePath);
            strContent = strContent.Replace("{Message}", GetMaintenanceMessage("Message"));
            TryAction(() => File.WriteAllText(MaintenanceFilePath, strContent), "Replacing maintenance text in " + MaintenanceFilePath + " failed.");
        }

        /// <summary>
        /// Falls back to the default message when no messages are configured or none is stored
        /// under this placeholder key.
        /// </summary>
        private string GetMaintenanceMessage(string strPlaceholder)
        {
            string strMessage;
            if (Command.MaintenanceMessages == null || !Command.MaintenanceMessages.TryGetValue(strPlaceholder, out strMessage))
            {
                strMessage = MaintenanceMessage.GetDefaultMessage;
            }
            return strMessage;
        }

        /// <summary>
        /// Get root directory for current specified working directory.
        /// If working directory is a development directory, the root directory is working directory + 'Web'.
        /// Otherwise the working directory is used as root directory.
        /// Root directory is the web content directory of an application.
        /// </summary>
        /// <param name="strWorkingDirectory">The working directory.</param>
        /// <returns>The root or web content directory of an application.</returns>
        private string GetRootDirectory(string strWorkingDirectory)
        {
            // Blazor webs keep their content in WebContent instead of Web. Example: development
            // working directory C:\src\Shop gives C:\src\Shop\Web, or C:\src\Shop\WebContent for
            // Blazor. Outside development the directory is used unchanged.
            string strFolderName = Command.TargetFramework == TargetFramework.Blazor ? "WebContent" : "Web";
            string strDirectory = Command.IsDevelopement ? Path.Combine(strWorkingDirectory, strFolderName) : strWorkingDirectory;
            if (!Directory.Exists(strDirectory))
            {
                throw new Exception("Directory " + strDirectory + " doesn't exist.");
            }
            return strDirectory;
        }

        /// <summary>
        /// Builds the IIS alias from the root directory's last folder, or from its parent when the
        /// last folder is the content folder. Example: C:\src\Shop\Web gives /Shop, and
        /// D:\sites\Shop gives /Shop. A path that is only Web throws, since no parent folder
        /// remains.
        /// </summary>
        private string GetAlias(string strRootDirectory)
        {
            if (string.IsNullOrEmpty(strRootDirectory))
            {
                throw new ArgumentNullException("strRootDirectory");
            }

            // Empty entries are dropped, so a trailing separator does not produce an empty last
            // part: C:\Shop\ splits into C: and Shop.
            string[] parts = strRootDirectory.Split(new string[] { @"\", Path.DirectorySeparatorChar.ToString() }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                throw new ArgumentException("Invalid root directory: " + strRootDirectory + ".");
            }

            string strFolderName = Command.TargetFramework == TargetFramework.Blazor ? "WebContent" : "Web";

            string strAliasName;
            if (parts.Last().Equals(strFolderName, StringComparison.OrdinalIgnoreCase))
            {
                if (parts.Length == 1)
                {
                    throw new ArgumentException("Invalid root directory: " + strRootDirectory + ".");
                }
                strAliasName = parts[parts.Length - 2];
            }
            else
            {
                strAliasName = parts.Last();
            }
            return "/" + strAliasName;
        }

        #region IIS

        /// <summary>
        /// Reports whether any virtual directory of any site maps to this physical path.
        /// Environment variables in the configured paths are expanded before a case-insensitive
        /// comparison. Any failure while reading IIS counts as not registered, which makes
        /// PrecompileWeb pass the physical path explicitly.
        /// </summary>
        private bool IsApplicationInitialisedInIIS(string strPhysicalPath)
        {
            try
            {
                using (ServerManager serverManager = ServerManager.OpenRemote(System.Environment.MachineName.ToLower()))
                {
                    foreach (Site site in serverManager.Sites)
                    {
                        foreach (Application application in site.Applications)
                        {
                            foreach (VirtualDirectory virtualDirectory in application.VirtualDirectories)
                            {
                                if (string.Equals(System.Environment.ExpandEnvironmentVariables(virtualDirectory.PhysicalPath), strPhysicalPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion IIS

        /// <summary>
        /// A missing web directory yields an empty list, so BuildWebConfigInternal then deletes
        /// web.config unless app.config exists.
        /// </summary>
        private static List<string> GetConfigFiles(DirectoryInfo rootDirectory)
        {
            if (rootDirectory == null || !rootDirectory.Exists)
            {
                return new List<string>();
            }
            // Only .config files exactly two folder levels below the web directory are merged, and
            // the top-level "Indiv" folder is skipped. app.config is appended after them, so it is
            // the last input to the merge. Folders and files are taken in the order of their names,
            // as Windows lists them, whatever order the file system returns.
            return (from dir in rootDirectory.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    where !dir.Name.Equals("Indiv", StringComparison.OrdinalIgnoreCase)
                    from subdir in dir.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    from file in subdir.GetFiles("*.config").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    select file.FullName).ToList();
        }

        /// <summary>
        /// Unlike the deletes done through TryAction, this one is not retried, and under WhatIf it
        /// does nothing.
        /// </summary>
        private void DeleteWebConfig(string strWebConfig)
        {
            if (File.Exists(strWebConfig) && !Command.WhatIf)
            {
                File.Delete(strWebConfig);
            }
        }

        #endregion Helper

        /// <summary>
        /// Runs the action up to three times, waiting 150 ms after each failed attempt. Example:
        /// two failures followed by a success cost two waits, about 300 ms. After the third failure
        /// the exception is wrapped with strErrorMessage and kept as the inner exception; with no
        /// message it propagates unchanged.
        /// </summary>
        private void TryAction(Action action, string strErrorMessage)
        {
            try
            {
                int nTryCount = 3;
                while (nTryCount > 0)
                {
                    try
                    {
                        action();
                        break;
                    }
                    catch
                    {
                        nTryCount--;
                        if (nTryCount == 0)
                        {
                            // This rethrow leaves the loop and reaches the outer catch, which adds
                            // the error message.
                            throw;
                        }
                    }
                    Thread.Sleep(150);
                }
            }
            catch (Exception ex)
            {
                if (string.IsNullOrEmpty(strErrorMessage))
                {
                    throw;
                }
                throw new Exception(strErrorMessage + " Reason: " + ex.Message, ex);
            }
        }

        #region Precompilation

        /// <summary>
        /// Lists the virtual paths to leave out so only the named component is precompiled. The
        /// name is split into a system folder and a sub-component, for example SysXReport into SysX
        /// and Report. Inside the system folder only the sub-component survives, Vorlagen is
        /// narrowed the same way, and every other top-level folder is excluded. The paths are
        /// returned relative to the root.
        /// </summary>
        private IEnumerable<string> GetExcludeDirectories(string strPhysicalPath, string strComponentName)
        {
            var excludedVirtualPathes = new List<string>();
            string systemsRegExp = GetUsedSystemNames(strPhysicalPath);
            // The system names arrive longest-first for shared prefixes, so SysX is tried before
            // Sys and SysXReport matches SysX with sub-component Report.
            var regEx = new Regex("^(" + systemsRegExp + "){1}(\\w*)$");
            var match = regEx.Match(strComponentName);
            // A component name that matches no system folder excludes nothing, so the whole web is
            // compiled.
            if (!match.Success)
            {
                return excludedVirtualPathes;
            }
            string strSystem = match.Groups[1].Value;
            string strBaseDll = match.Groups[2].Value;
            var directories = Directory.GetDirectories(strPhysicalPath).ToList();
            foreach (var directory in directories)
            {
                // The matched system folder keeps only its sub-component, and other top-level
                // folders except "Vorlagen" are excluded as a whole. A "GalmeZo" system folder is
                // never narrowed, so it is compiled entirely.
                if (Path.GetFileName(directory) == strSystem)
                {
                    if (Path.GetFileName(directory) != "GalmeZo")
                    {
                        if (string.IsNullOrEmpty(strBaseDll))
                        {
                            strBaseDll = "Web";
                        }
                        excludedVirtualPathes.AddRange(GetExcludeDirectoriesOfSubComponents(Path.Combine(strPhysicalPath, strSystem), strBaseDll));
                    }
                }
                else if (Path.GetFileName(directory) == "Vorlagen")
                {
                    // Resets the sub-component because the system branch may already have replaced
                    // an empty value with Web, which must not apply to Vorlagen.
                    strBaseDll = match.Groups[2].Value;
                    excludedVirtualPathes.AddRange(GetExcludeDirectoriesOfVorlagen(Path.Combine(strPhysicalPath, "Vorlagen"), strSystem, strBaseDll));
                }
                else
                {
                    // Every other top-level folder is excluded whole, whether or not it holds
                    // .ascx files.
                    excludedVirtualPathes.Add(directory);
                }
            }
            // A trailing separator is added so the prefix strip leaves paths relative to the root
            // with no leading separator. Example: root C:\w and folder C:\w\Foo give "Foo".
            if (!strPhysicalPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                strPhysicalPath += Path.DirectorySeparatorChar;
            }
            excludedVirtualPathes = excludedVirtualPathes.Select(d => d.Replace(strPhysicalPath, string.Empty)).ToList();
            return excludedVirtualPathes;
        }

        /// <summary>
        /// Collects top-level folders other than Vorlagen that contain at least one .ascx file at
        /// any depth. They are sorted descending so that a name comes before longer names starting
        /// with it, and joined with | to form the regex alternation used by GetExcludeDirectories.
        /// </summary>
        private string GetUsedSystemNames(string strPhysicalPath)
        {
            var strSystemNames = Directory.GetDirectories(strPhysicalPath).Select(Path.GetFileName)
                .Where(dirName => dirName != "Vorlagen" && Directory.EnumerateFiles(Path.Combine(strPhysicalPath, dirName), "*.ascx", SearchOption.AllDirectories).Any())
                .OrderByDescending(name => name).Select(name => name).ToList();
            return string.Join("|", strSystemNames);
        }

        /// <summary>
        /// If the system folder has a child named after the sub-component, all its siblings are
        /// excluded. Example: Sys with Web, Report and Admin and sub-component Report excludes
        /// Sys\Web and Sys\Admin. If no such child exists, the whole system folder is excluded.
        /// </summary>
        private static IEnumerable<string> GetExcludeDirectoriesOfSubComponents(string strPath, string strSubComponentName)
        {
            var directories = Directory.GetDirectories(strPath).ToList();
            // The count differs from the total exactly when some child folder carries the
            // sub-component's name.
            if (directories.Count(d => Path.GetFileName(d) != strSubComponentName) != directories.Count)
            {
                return directories.Where(d => Path.GetFileName(d) != strSubComponentName).ToList();
            }
            return new List<string> { strPath };
        }

        /// <summary>
        /// Narrows Vorlagen to the current system's templates. Without a folder named after the
        /// system, Vorlagen is excluded whole. Otherwise other system folders are excluded, and
        /// inside the matching one only the sub-component folder is kept, which defaults to the
        /// system name. Example: component Sys keeps Vorlagen\Sys\Sys and excludes
        /// Vorlagen\Sys\Other.
        /// </summary>
        private static IEnumerable<string> GetExcludeDirectoriesOfVorlagen(string strPath, string strBaseComponentName, string strSubComponentName)
        {
            var excludedVirtualPathes = new List<string>();

            var directories = Directory.GetDirectories(strPath).ToList();
            if (directories.All(d => Path.GetFileName(d) != strBaseComponentName))
            {
                return new List<string> { strPath };
            }

            foreach (var directory in directories)
            {
                if (Path.GetFileName(directory) != strBaseComponentName)
                {
                    excludedVirtualPathes.Add(directory);
                }
                else
                {
                    if (string.IsNullOrEmpty(strSubComponentName))
                    {
                        strSubComponentName = strBaseComponentName;
                    }

                    var subDirectories = Directory.GetDirectories(directory).ToList();
                    // When no sub-folder carries the sub-component's name, the system's whole
                    // template folder is excluded.
                    if (subDirectories.Count(d => Path.GetFileName(d) != strSubComponentName) == subDirectories.Count)
                    {
                        excludedVirtualPathes.Add(directory);
                    }
                    else
                    {
                        excludedVirtualPathes.AddRange(subDirectories.Where(d => Path.GetFileName(d) != strSubComponentName));
                    }
                }
            }
            return excludedVirtualPathes;
        }

        #endregion Precompilation

        #region Prcompile callback

        /// <summary>
        /// Receives diagnostics from ClientBuildManager, prints each one at once and sorts it into
        /// error or warning lists. When manifest paths are set, diagnostics outside them count as
        /// warnings, and HasErrors then decides whether PrecompileWeb fails.
        /// </summary>
        class CallBack : ClientBuildManagerCallback
        {
            public IList<CompilerError> CompileErrors { get; }
            public IList<CompilerError> CompileWarnings { get; }
            public IList<ParserError> ParseErrors { get; }
            public IList<ParserError> ParseWarnings { get; }

            /// <summary>
            /// Warnings never make this true, so a build with only warnings passes.
            /// </summary>
            public bool HasErrors
            {
                get
                {
                    return CompileErrors.Any() || ParseErrors.Any();
                }
            }

            /// <summary>
            /// Virtual paths filter parse errors and physical paths filter compile errors; when a
            /// list is null or empty, nothing is downgraded.
            /// </summary>
            public string[] VirtualPathes { get; set; }

            public string[] PhysicalPathes { get; set; }

            private IOutput Output { get; }

            public CallBack(IOutput output)
            {
                Output = output;
                CompileErrors = new List<CompilerError>();
                CompileWarnings = new List<CompilerError>();
                ParseErrors = new List<ParserError>();
                ParseWarnings = new List<ParserError>();
            }

            /// <summary>
            /// A compiler warning stays a warning; an error is downgraded when its file is blank or
            /// starts with none of the manifest paths. The prefix test is case-insensitive, so
            /// C:\app\Web\Foo\Bar.ascx.cs counts for the listed C:\app\Web\Foo\Bar.ascx, while
            /// C:\app\Web\Other.cs becomes a warning.
            /// </summary>
            public override void ReportCompilerError(CompilerError error)
            {
                OutputLevel level = error.IsWarning ? OutputLevel.Warning : OutputLevel.Error;
                if (PhysicalPathes != null && PhysicalPathes.Length > 0)
                {
                    if (string.IsNullOrWhiteSpace(error.FileName) || (!string.IsNullOrWhiteSpace(error.FileName) && !PhysicalPathes.Any(p => error.FileName.StartsWith(p, StringComparison.OrdinalIgnoreCase))))
                    {
                        level = OutputLevel.Warning;
                    }
                }
                if (level == OutputLevel.Error)
                {
                    CompileErrors.Add(error);
                }
                else
                {
                    CompileWarnings.Add(error);
                }
                Output.Print(level, string.Format("{0} {1}, Line: {2}, Column: {3}: {4}", new object[] { error.ErrorText, error.ErrorNumber, error.Line, error.Column, error.FileName }));
            }

            /// <summary>
            /// Parse diagnostics start as errors and are downgraded by the same prefix test as
            /// compile errors, applied to virtual paths.
            /// </summary>
            public override void ReportParseError(ParserError error)
            {
                OutputLevel level = OutputLevel.Error;
                if (VirtualPathes != null && VirtualPathes.Length > 0)
                {
                    if (string.IsNullOrWhiteSpace(error.VirtualPath) || (!string.IsNullOrWhiteSpace(error.VirtualPath) && !VirtualPathes.Any(p => error.VirtualPath.StartsWith(p, StringComparison.OrdinalIgnoreCase))))
                    {
                        level = OutputLevel.Warning;
                    }
                }
                if (level == OutputLevel.Error)
                {
                    ParseErrors.Add(error);
                }
                else
                {
                    ParseWarnings.Add(error);
                }
                Output.Print(level, string.Format("{0} Line: {1}: {2}", error.ErrorText, error.Line, error.VirtualPath));
            }

            /// <summary>
            /// Progress messages go to trace output only and are never counted.
            /// </summary>
            public override void ReportProgress(string strMessage)
            {
                Output.Print(OutputLevel.Trace, strMessage);
            }
        }

        #endregion Prcompile callback

    }

}
