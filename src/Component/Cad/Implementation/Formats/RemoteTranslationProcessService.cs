using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting.Lifetime;
using System.Diagnostics;
using System.IO;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;

    using Selmevex.Core.Framework.Documents;
    using Selmevex.Core.Framework.Kernel;
    using Selmevex.Core.Framework.Logging;
    using Selmevex.Core.Framework.Logging.Documents;
    using Selmevex.Core.Framework.Utility;
    using Selmevex.Core.Component.Caching.Implementation.Manager;

    /// <summary>
    /// Class will be used to create a remoting enabled service i.e. a object which will be accesible remotely.
    /// </summary>
    public class RemoteTranslationProcessService : MarshalByRefObject
    {
        /// <summary>
        /// Remeber importOptions will be serializable.   
        /// </summary>
        private readonly Dictionary<EInteropFormats, ImportOptions> importOptions;

        /// <summary>
        /// Remeber exportOptions will be serializable.    
        /// </summary>
        private readonly ExportOptions exportOptions;

        private readonly IOutputArgs translationResult;

        /// <summary>
        /// Translation is returned by a list instead of dictionary because KeyValuePair<Process, formatType> is not serializable.
        /// </summary>
        private readonly int[] processIds;

        public RemoteTranslationProcessService(IEnumerable<KeyValuePair<EInteropFormats, ImportOptions>> inImportOptions, ExportOptions inExportOptions)
        {
            // Without import options the dictionary is never created and stays null.
            if (inImportOptions != null)
            {
                this.importOptions = new Dictionary<EInteropFormats, ImportOptions>();
                this.AddImportOptions(inImportOptions);
            }

            if (inExportOptions != null)
            {
                this.exportOptions = inExportOptions;
            }

            this.translationResult = new CoreOutputArgs();
            // There are two process slots, and -1 marks a slot as free.
            this.processIds = new int[2] { -1, -1 };
        }

        private void AddImportOptions(IEnumerable<KeyValuePair<EInteropFormats, ImportOptions>> inImportOptions)
        {
            foreach (var importOption in inImportOptions)
            {
                // Add throws if the same format appears twice.
                this.importOptions.Add(importOption.Key, importOption.Value);
            }
        }

        /// <summary>
        /// Gets the options as a single object iteam.
        /// </summary>
        public ImportOptions GetImportOptions(EInteropFormats inFormatType)
        {
            ImportOptions options = null;
            if (!this.importOptions.TryGetValue(inFormatType, out options))
            {
                return null;
            }
            else
            {
                return options;
            }
        }

        public IDictionary<EInteropFormats, ImportOptions> GetImportOptions()
        {
            return this.importOptions;
        }

        public ExportOptions GetExportOptions()
        {
            return exportOptions;
        }

        /// <summary>
        /// Method will add the requested process id in to the list of processes.
        /// </summary>
        public void AddProcessId(int inProcessId)
        {
            // Slot 0 is filled first, and slot 1 is used once slot 0 is taken.
            if (this.processIds[0] == -1)
            {
                this.processIds[0] = inProcessId;
            }
            else
            {
                this.processIds[1] = inProcessId;
            }
        }

        /// <summary>
        /// Method will remove the requested process id in to the list of processes.
        /// </summary>
        public void RemoveProcessId(int inProcessId)
        {
            if (this.processIds[0] == inProcessId)
            {
                this.processIds[0] = -1;
            }
            else
            {
                this.processIds[1] = -1;
            }
        }

        /// <summary>
        /// This returns the live array, not a copy.
        /// </summary>
        public int[] GetProcessIds()
        {
            return this.processIds;
        }

        /// <summary>
        /// Method is used to set the translation result since it need to maintained in the object created in main thread.
        /// </summary>
        public void SetTranslationResult(IOutputArgs inResult)
        {
            // Only Success and ErrorMessage are copied into the instance created in the
            // constructor, so GetTranslationResult always returns this object's own instance.
            this.translationResult.Success = inResult.Success;
            this.translationResult.ErrorMessage = inResult.ErrorMessage;
        }

        /// <summary>
        /// Method gives the result of translation in a singlar object in a serializable way.
        /// </summary>
        public IOutputArgs GetTranslationResult()
        {
            return this.translationResult;
        }

        /// <summary>
        /// Driver method to start a new process, this also manages negotiating channel of communication.
        /// </summary>
        internal IOutputArgs StartNewProcessForImport(string inFileName, EInteropFormats inTranslator, ICadDocument inDocument, int importActionId)
        {
            // This result is only replaced when the finally block runs.
            IOutputArgs result = new CoreOutputArgs();
            result.Success = true;
            ILease serviceLease = null;
            ILease documentLease = null;
            ISponsor objectSponsor = null;
            IpcChannel ipcChannel = null;

            try
            {
                //Created the server enabled transport sink.
                var serverSinkProvider = new BinaryServerFormatterSinkProvider();
                // With Full, calls on this channel can carry object references and other complex
                // types; the default Low level rejects them.
                serverSinkProvider.TypeFilterLevel = TypeFilterLevel.Full;

                //Created the client side transport sink.
                var clientSinkProvider = new BinaryClientFormatterSinkProvider();

                //Initilize the communication channel between two processes. 
                var properties = new Hashtable();
                properties["exclusiveAddressUse"] = true;
                // Only the current Windows account is authorized to connect to the pipe.
                properties["authorizedGroup"] = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                // The port name carries this process id, and the child receives the same id
                // through -pid. With exclusiveAddressUse, a second channel with this name cannot
                // be created while this one is open, and that failure ends in the catch.
                properties["portName"] = "RemoteTranslationService_" + Process.GetCurrentProcess().Id.ToString();
                ipcChannel = new IpcChannel(properties, clientSinkProvider, serverSinkProvider);

                // Note false for security (i.e. no need to check incoming request formatter).
                ChannelServices.RegisterChannel(ipcChannel, false);

                // Well marshal out the cad document to new process.
                RemotingServices.Marshal((MarshalByRefObject)inDocument, @"ImportCadDocument.rem");
                // The child connects to these objects by URI, so both sides must use the same
                // names.
                RemotingServices.Marshal(this, @"ImportService.rem");

                //Created a single sponsor for two and many more objects as needed.
                objectSponsor = new RemoteObjectSponsor();
                // The sponsor renews both leases, so the marshaled objects stay alive even if the
                // translation outlasts the default lease time.
                serviceLease = (ILease)RemotingServices.GetLifetimeService(this);
                serviceLease.Register(objectSponsor);
                documentLease = (ILease)RemotingServices.GetLifetimeService((MarshalByRefObject)inDocument);
                documentLease.Register(objectSponsor);

                //We have to start new process to translate since each translation will try to start new middle ware manager.
                string currentPath = Path.GetDirectoryName(Framework.Utility.CoreFileUtility.GetRootPath());
                // For example, with pid 4120 and importActionId 7 this gives -i "part.stp"
                // -iformat <enum name> -pid 4120 -importActionId 7.
                string arguments = string.Format("-i \"{0}\" -iformat {1} -pid {2} -importActionId {3}", inFileName , inTranslator, Process.GetCurrentProcess().Id, importActionId);
                // The cache location is passed only when a cache mode is active, so the child uses
                // the same cache.
                if (Component.Caching.Implementation.Manager.CoreCacheManager.Instance.GetCacheMode() != Component.Caching.Interfaces.Manager.ECacheMode.CacheTypeNone)
                {
                    arguments += " -cache " + "\"" + Component.Caching.Implementation.Manager.CoreCacheManager.Instance.GetCacheLocation() + "\"";
                }
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = arguments,
                        UseShellExecute = false,
                        FileName = currentPath + Path.DirectorySeparatorChar + "CoreTranslator.exe",
                    }
                };
                process.Start();
                // This blocks until the child exits. AbortTranslationProcess is the way to end a
                // child that does not exit.
                process.WaitForExit();
            }
            catch (Exception e)
            {
                Selmevex.Core.Framework.Logging.Documents.LoggingDocument.Instance.Log(LoggingLevel.KERROR, "error", "Exception during file import : " + e);
                result.Success = false;
                result.ErrorMessage = e.Message;
            }
            finally
            {
                // The sponsor is removed so the leases can expire once the objects are
                // disconnected.
                if (serviceLease != null)
                {
                    serviceLease.Unregister(objectSponsor);
                }

                if (documentLease != null)
                {
                    documentLease.Unregister(objectSponsor);
                }

                // The returned value is the one the child process stored through
                // SetTranslationResult, so it is read here, before this service is disconnected
                // and the child can no longer reach it. The local result set in the catch is
                // replaced.
                result = this.GetTranslationResult();
                RemotingServices.Disconnect(this);
                RemotingServices.Disconnect((MarshalByRefObject)inDocument);
                if (ipcChannel != null)
                {
                    // The channel stops listening before it is unregistered, so the port name is
                    // released for the next translation.
                    ipcChannel.StopListening(null);
                    ChannelServices.UnregisterChannel(ipcChannel);
                }
            }

            return result;
        }

        internal IOutputArgs StartNewProcessForExport(string inFileName, EInteropFormats inTranslator, ICadDocument inDocument, ProgressTracker progressTracker)
        {
            // This check runs before any channel is opened, so nothing needs cleanup when it
            // throws.
            if (progressTracker == null)
            {
                throw new Exception("progressTracker cannot be null.");
            }

            IOutputArgs result = new CoreOutputArgs();
            result.Success = true;

            IpcChannel ipcChannel = null;
            ISponsor objectSponsor = null;
            ILease exportCadDocumentLease = null;
            ILease cacheManagerLease = null;
            ILease exportServiceLease = null;
            ILease trackerLease = null;

            try
            {
                //Created the server enabled transport sink.
                var serverSinkProvider = new BinaryServerFormatterSinkProvider();

                //Created the client side transport sink.
                var clientSinkProvider = new BinaryClientFormatterSinkProvider();

                //Initilize the communication channel between two processes. 
                var properties = new Hashtable();
                properties["portName"] = "RemoteTranslationService_" + Process.GetCurrentProcess().Id.ToString();
                properties["exclusiveAddressUse"] = true;
                properties["authorizedGroup"] = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                ipcChannel = new IpcChannel(properties, clientSinkProvider, serverSinkProvider);

                // Note false for security (i.e. no need to check incoming request formatter).
                ChannelServices.RegisterChannel(ipcChannel, false);

                RemotingServices.Marshal((MarshalByRefObject)inDocument, @"ExportCadDocument.rem");
                RemotingServices.Marshal(this, @"ExportService.rem");
                // The shared cache manager singleton is exposed to the child for this export only
                // and is disconnected in the finally block.
                RemotingServices.Marshal(CoreCacheManager.Instance, @"ExportCacheManager.rem");
                RemotingServices.Marshal(progressTracker, @"ExportProgressTracker.rem");

                //Created a single sponsor for two and many more objects as needed.
                objectSponsor = new RemoteObjectSponsor();
                exportServiceLease = (ILease)RemotingServices.GetLifetimeService(this);
                exportServiceLease.Register(objectSponsor);
                exportCadDocumentLease = (ILease)RemotingServices.GetLifetimeService((MarshalByRefObject)inDocument);
                exportCadDocumentLease.Register(objectSponsor);
                cacheManagerLease = (ILease)RemotingServices.GetLifetimeService(CoreCacheManager.Instance);
                cacheManagerLease.Register(objectSponsor);
                // All four leases share one sponsor. Every lease that was registered here is
                // unregistered in the finally block.
                trackerLease = (ILease)RemotingServices.GetLifetimeService(progressTracker);
                trackerLease.Register(objectSponsor);

                //We have to start new process to translate since each translation will try to start new middle ware manager.
                string currentPath = Path.GetDirectoryName(Framework.Utility.CoreFileUtility.GetRootPath());
                // For example, with pid 4120 this gives -o "out.stp" -oformat <enum name> -pid
                // 4120.
                string arguments = "-o " + "\"" + inFileName + "\"" + " -oformat " + inTranslator.ToString() + " -pid " + Process.GetCurrentProcess().Id;
                if (Component.Caching.Implementation.Manager.CoreCacheManager.Instance.GetCacheMode() != Component.Caching.Interfaces.Manager.ECacheMode.CacheTypeNone)
                {
                    arguments += " -cache " + "\"" + Component.Caching.Implementation.Manager.CoreCacheManager.Instance.GetCacheLocation() + "\"";
                }
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        Arguments = arguments,
                        UseShellExecute = false, 
                        FileName = currentPath + Path.DirectorySeparatorChar + "CoreTranslator.exe",
                    }
                };
                process.Start();
                process.WaitForExit();
            }
            catch (Exception e)
            {
                Selmevex.Core.Framework.Logging.Documents.LoggingDocument.Instance.Log(LoggingLevel.KERROR, "error", "Exception during file export : " + e);
                result.Success = false;
                result.ErrorMessage = e.Message;
            }
            finally
            {
                if (exportServiceLease != null)
                {
                    exportServiceLease.Unregister(objectSponsor);
                }

                if (exportCadDocumentLease != null)
                {
                    exportCadDocumentLease.Unregister(objectSponsor);
                }

                if (cacheManagerLease != null)
                {
                    cacheManagerLease.Unregister(objectSponsor);
                }

                if (trackerLease != null)
                {
                    trackerLease.Unregister(objectSponsor);
                }

                // The document is disconnected first. The service stays connected until its stored
                // result has been read.
                RemotingServices.Disconnect((MarshalByRefObject)inDocument);
                result = this.GetTranslationResult();
                RemotingServices.Disconnect(this);
                RemotingServices.Disconnect(CoreCacheManager.Instance);
                RemotingServices.Disconnect(progressTracker);
                if (ipcChannel != null)
                {
                    ipcChannel.StopListening(null);
                    ChannelServices.UnregisterChannel(ipcChannel);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns false only when a child could not be killed and is still running. A process that
        /// is already gone counts as aborted.
        /// </summary>
        internal bool AbortTranslationProcess()
        {
            bool hasAborted = true;
            var processIds = this.GetProcessIds();
            foreach (var id in processIds)
            {
                // -1 marks an empty slot.
                if (id != -1)
                {
                    Process process = null;
                    try
                    {
                        // If the process no longer exists, this throws while process is still
                        // null, and the catch leaves hasAborted unchanged.
                        process = Process.GetProcessById(id);

                        //Sometimes the process may hang some too many reads or due to other error. Since the way we are maintaining the translation tasks,
                        //the process will exit as soon as the time taken count becomes negative. But incase the process is in this usecase, lets just kill it.
                        process.Kill();
                        // Kill does not wait for the process to end, so the wait makes sure it has
                        // exited before returning.
                        process.WaitForExit();
                    }
                    catch
                    {
                        if (process != null && !process.HasExited)
                        {
                            hasAborted = false;
                        }
                    }
                }
            }

            return hasAborted;
        }
    }
}
