/*
 * Connects a debugger process to a script-running process over two named channels. The debugger
 * calls StartClient, which gets a proxy to the IScriptDebuggerRemoteControlServer service, sends
 * it the name of a second channel, and hosts its own callback service on that channel. The script
 * process calls StartServer with the real IScriptRemoteControl. Compile and start requests carry a
 * generated request id; the script side does the work and calls back with that id, and the
 * debugger side runs the delegate it stored under that id.
 */
using System;
using System.Collections.Generic;
using EasyPipes;
using Veldevik.Scripter;

namespace Veldevik.Scripter.Debugger
{
    public static class DebuggerCommunication
    {
        /// <summary>
        /// Channel name used by both StartServer and StartClient when no name is passed, so the two
        /// processes meet without configuration. It is also the fallback for the callback client if
        /// SetClientPipeName was never called.
        /// </summary>
        private const string DefaultIpcPortName = "ScriptDebuggerIpcServer";
        /// <summary>
        /// Default name of the channel on which the debugger side hosts its callback service.
        /// </summary>
        private const string DefaultIpcClientChannel = "ClientChannel";

        /// <summary>
        /// Shared by every method of the class. In the script process it holds the real controller
        /// given to StartServer, which the nested server forwards to; in the debugger process
        /// StartClient sets it to its proxy. Both setters overwrite it, so a process that runs both
        /// sides keeps only the last one.
        /// </summary>
        private static IScriptRemoteControl scriptRemoteControl;

        /// <summary>
        /// Every Client and Server created here is given this same list, so ScriptCompilationResult
        /// is listed at both ends of each channel.
        /// </summary>
        private static void InitializeKnownTypes(IList<Type> types)
        {
            types.Add(typeof(ScriptCompilationResult));
        }

        /// <summary>
        /// Returns the debugger-side proxy; ipcPortName must match the name the script process
        /// passed to StartServer.
        /// </summary>
        public static IScriptDebuggerRemoteControl StartClient(string ipcPortName = null, string ipcObjectUri = null, string ipcClientChannel = null)
        {
            var client = new Client(ipcPortName ?? DefaultIpcPortName);
            InitializeKnownTypes(client.KnownTypes);
            var controlServer = client.GetServiceProxy<IScriptDebuggerRemoteControlServer>();
            var clientPipeName = ipcClientChannel ?? DefaultIpcClientChannel;
            // The name is sent before the callback server starts. This works because the script
            // side connects to it lazily, on the first callback.
            controlServer.SetClientPipeName(clientPipeName);

            var server = new Server(clientPipeName);
            InitializeKnownTypes(server.KnownTypes);
            var controlProxy = new ScriptDebuggerRemoteControl(controlServer);

            // The proxy is hosted as the callback service so that replies from the script process
            // reach the same object whose dictionaries hold the pending delegates.
            server.RegisterService<IScriptDebuggerRemoteControlClientCallback>(controlProxy);
            server.Start();

            scriptRemoteControl = controlProxy;
            return controlProxy;
        }
        public static void StartServer(IScriptRemoteControl scriptControl, string ipcPortName = null, string ipcObjectUri = null)
        {
            // Set before the server starts, so no incoming request can reach a null controller.
            scriptRemoteControl = scriptControl;

            var server = new Server(ipcPortName ?? DefaultIpcPortName);
            InitializeKnownTypes(server.KnownTypes);

            // One instance serves every request on this channel, so its stored client channel name
            // and callback proxy are shared by all debugger calls.
            server.RegisterService<IScriptDebuggerRemoteControlServer>(new ScriptDebuggerRemoteControlServer());
            server.Start();
        }

        /// <summary>
        /// PROCESS 2: RUNS THE SCRIPT
        /// This sink exists on the debuggee side to handle compile and execute script commands
        /// </summary>
        private class ScriptDebuggerRemoteControlServer : IScriptDebuggerRemoteControlServer
        {
            private string clientIpcPortName;
            private IScriptDebuggerRemoteControlClientCallback clientCallback;
            private Client client;

            /// <summary>
            /// Builds the callback proxy on first use rather than in SetClientPipeName, so the name
            /// the debugger sent is in place before the connection is made. The lock keeps two
            /// concurrent callbacks from building two clients. Once built, the proxy is never
            /// rebuilt, so a later SetClientPipeName has no effect.
            /// </summary>
            private IScriptDebuggerRemoteControlClientCallback ClientCallback
            {
                get
                {
                    lock (this)
                    {
                        if (clientCallback == null)
                        {
                            client = new Client(clientIpcPortName ?? DefaultIpcPortName);
                            InitializeKnownTypes(client.KnownTypes);
                            clientCallback = client.GetServiceProxy<IScriptDebuggerRemoteControlClientCallback>();
                        }
                        return clientCallback;
                    }
                }
            }

            public void CompileScript(string requestId)
            {
                // The closure captures requestId, so when compilation ends the result goes back
                // tagged with the id the debugger registered.
                scriptRemoteControl.CompileScript(r =>
                {
                    ClientCallback.OnScriptCompiled(requestId, r);
                });
            }

            public bool IsScriptRunning()
            {
                return scriptRemoteControl.IsScriptRunning();
            }

            public void StartScript(string requestId)
            {
                scriptRemoteControl.StartScript(() =>
                {
                    ClientCallback.OnScriptFinished(requestId);
                });
            }

            public void StopScript()
            {
                scriptRemoteControl.StopScript();
            }

            public void SetClientPipeName(string value)
            {
                clientIpcPortName = value;
            }
        }

        /// <summary>
        /// PROCESS 1: DEBUGGER
        /// This sink exists on the debugger side to handle script started/compiled callbacks
        /// </summary>
        private class ScriptDebuggerRemoteControl : IScriptDebuggerRemoteControl, IScriptDebuggerRemoteControlClientCallback, IScriptRemoteControl
        {
            /// <summary>
            /// Pending callbacks keyed by request id; each entry lives from the request until its
            /// matching callback arrives. Each dictionary has its own lock because callbacks come
            /// in through the hosted server while requests come from the caller.
            /// </summary>
            private readonly Dictionary<string, ScriptCompiledDelegate> scriptCompiledDelegates = new Dictionary<string, ScriptCompiledDelegate>();
            private readonly Dictionary<string, ScriptFinishedDelegate> scriptFinishedDelegates = new Dictionary<string, ScriptFinishedDelegate>();

            private IScriptDebuggerRemoteControlServer server;

            public ScriptDebuggerRemoteControl(IScriptDebuggerRemoteControlServer server)
            {
                this.server = server;
            }

            public void CompileScript(ScriptCompiledDelegate onScriptCompiled)
            {
                // Each call gets a new GUID in "N" form (32 hex digits, no dashes), which keeps
                // concurrent requests apart.
                string requestId = GenerateRequestId();
                lock (scriptCompiledDelegates)
                {
                    // Registered before the remote call, so a reply that arrives quickly still
                    // finds its delegate.
                    scriptCompiledDelegates.Add(requestId, onScriptCompiled);
                }
                server.CompileScript(requestId);
            }

            private static string GenerateRequestId()
            {
                return Guid.NewGuid().ToString("N");
            }

            public bool IsScriptRunning()
            {
                return server.IsScriptRunning();
            }

            public void OnScriptCompiled(string requestId, ScriptCompilationResult result)
            {
                lock (scriptCompiledDelegates)
                {
                    // The delegate runs inside the lock and before removal, so an entry stays if
                    // the delegate throws. An unknown id makes the indexer throw
                    // KeyNotFoundException.
                    scriptCompiledDelegates[requestId](result);
                    scriptCompiledDelegates.Remove(requestId);
                }
            }

            public void OnScriptFinished(string requestId)
            {
                lock (scriptFinishedDelegates)
                {
                    // Same order as OnScriptCompiled: run the delegate, then remove it, both under
                    // the lock.
                    scriptFinishedDelegates[requestId]();
                    scriptFinishedDelegates.Remove(requestId);
                }
            }

            public void StartScript(ScriptFinishedDelegate onScriptFinished)
            {
                string requestId = GenerateRequestId();
                lock (scriptFinishedDelegates)
                {
                    scriptFinishedDelegates.Add(requestId, onScriptFinished);
                }
                server.StartScript(requestId);
            }

            public void StopScript()
            {
                server.StopScript();
            }
        }

        public interface IScriptDebuggerRemoteControlClientCallback
        {
            void OnScriptCompiled(string requestId, ScriptCompilationResult result);
            void OnScriptFinished(string requestId);
        }

        public interface IScriptDebuggerRemoteControlServer
        {
            void SetClientPipeName(string value);
            void CompileScript(string requestId);
            void StartScript(string requestId);
            void StopScript();
            bool IsScriptRunning();
        }

        /// <summary>
        /// Acts as an intermediary between the debug engine process and the script compilation/running process
        /// </summary>
        public class ScriptDebuggerRemoteControlCompileCallbackSink : MarshalByRefObject
        {
            /// <summary>
            /// May be null, in which case OnScriptCompiled does nothing.
            /// </summary>
            private ScriptCompiledDelegate onScriptCompiled;

            public ScriptDebuggerRemoteControlCompileCallbackSink(ScriptCompiledDelegate onScriptCompiled)
            {
                this.onScriptCompiled = onScriptCompiled;
            }

            public void OnScriptCompiled(ScriptCompilationResult result)
            {
                if (onScriptCompiled != null)
                {
                    onScriptCompiled(result);
                }
            }
        }
        /// <summary>
        /// Acts as an intermediary between the debug engine process and the script compilation/running process
        /// </summary>
        public class ScriptDebuggerRemoteControlStartCallbackSink : MarshalByRefObject
        {
            /// <summary>
            /// May be null, in which case OnScriptFinished does nothing.
            /// </summary>
            private ScriptFinishedDelegate onScriptFinished;

            public ScriptDebuggerRemoteControlStartCallbackSink(ScriptFinishedDelegate onScriptFinished)
            {
                this.onScriptFinished = onScriptFinished;
            }

            public void OnScriptFinished()
            {
                if (onScriptFinished != null)
                {
                    onScriptFinished();
                }
            }
        }
    }
}
