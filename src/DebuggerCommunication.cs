/*
 * Links a debugger process and a script process over named pipes in both directions. The script
 * side calls StartServer, which stores its IScriptRemoteControl in a shared static field and
 * serves the server interface on a pipe. The debugger side calls StartClient, which gets a proxy
 * to that server, sends it a callback pipe name and serves its own callback interface on that
 * pipe. A request from the debugger side is stored under a fresh request id and forwarded to the
 * script control. The answer comes back through the callback proxy, which looks up and runs the
 * stored delegate for that id.
 */
using EasyPipes;
using System;
using System.Collections.Generic;
using System.IO.Pipes;

namespace Veldevik.Scripter.Debugger
{
    /// <summary>
    /// Class for communication between child debugger process and
    /// parent script process.
    /// </summary>
    public static class DebuggerCommunication
    {
        /// <summary>
        /// These are the server pipe name and the client's callback pipe name used when no names
        /// are passed.
        /// </summary>
        private const string DefaultIpcPortName = "ScriptDebuggerIpcServer";
        private const string DefaultIpcClientChannel = "ClientChannel";

        /// <summary>
        /// StartServer or StartClient sets this field. The server class dereferences it in each
        /// method, so StartServer must run before any remote call arrives.
        /// </summary>
        private static IScriptRemoteControl? ScriptRemoteControl;

        /// <summary>
        /// The debugger side implements this interface and the script side calls it through a pipe
        /// proxy; each call echoes the request id it answers.
        /// </summary>
        public interface IScriptDebuggerRemoteControlClientCallback
        {
            /// <summary>
            /// Call when script compilation finished.
            /// </summary>
            /// <param name="requestId">Request id.</param>
            /// <param name="result">Result of script compilation.</param>
            void OnScriptCompiled(string requestId, ScriptCompilationResult result);

            /// <summary>
            /// Call when the script finished execution.
            /// </summary>
            /// <param name="requestId">Request id.</param>
            void OnScriptFinished(string requestId);

            /// <summary>
            /// Call when the script started.
            /// </summary>
            /// <param name="requestId">Request id.</param>
            void OnReadyToDebug(string requestId);
        }

        public interface IScriptDebuggerRemoteControlServer
        {
            void SetClientPipeName(string value);

            /// <summary>
            /// Compile the script
            /// </summary>
            /// <param name="requestId">Request id.</param>
            void CompileScript(string requestId);

            /// <summary>
            /// Starts the script.
            /// </summary>
            /// <param name="requestId">Request id.</param>
            void StartScript(string requestId);

            /// <summary>
            /// Prepares to start the debugging of the script.
            /// </summary>
            /// <param name="requestId">Request id.</param>
            void ReadyToDebug(string requestId);

            /// <summary>Stops the script.</summary>
            void StopScript();

            /// <summary>
            /// Gets script running state.
            /// </summary>
            /// <returns>True if running.</returns>
            bool IsScriptRunning();
        }

        public class ScriptDebuggerRemoteControlServer : IScriptDebuggerRemoteControlServer
        {
            /// <summary>
            /// SetClientPipeName sets clientIpcPortName; client and clientCallback are created on
            /// the first callback and then kept.
            /// </summary>
            string? clientIpcPortName;
            IScriptDebuggerRemoteControlClientCallback? clientCallback;
            Client? client;

            IScriptDebuggerRemoteControlClientCallback ClientCallback
            {
                // The lock keeps concurrent callbacks from creating two clients. Until
                // SetClientPipeName is called, the client connects to DefaultIpcPortName. Once the
                // proxy exists it is kept, even if the name changes later.
                get
                {
                    lock (this)
                    {
                        if (clientCallback is null)
                        {
                            client = new Client(clientIpcPortName ?? DefaultIpcPortName);
                            InitializeKnownTypes(client.KnownTypes);
                            clientCallback = client.GetServiceProxy<IScriptDebuggerRemoteControlClientCallback>();
                        }

                        return clientCallback;
                    }
                }
            }

            /// <inheritdoc/>
            public void CompileScript(string requestId)
            {
                // The completion lambda captures requestId so the debugger side can match the
                // result to the delegate it registered.
                ScriptRemoteControl!.CompileScript(
                    (result) => ClientCallback.OnScriptCompiled(requestId, result));
            }

            /// <inheritdoc/>
            public bool IsScriptRunning()
            {
                return ScriptRemoteControl!.IsScriptRunning();
            }

            /// <inheritdoc/>
            public void StartScript(string requestId)
            {
                ScriptRemoteControl!.StartScript(
                    () => ClientCallback.OnScriptFinished(requestId));
            }

            /// <inheritdoc/>
            public void ReadyToDebug(string requestId)
            {
                ScriptRemoteControl!.ReadyToDebug(
                    () => ClientCallback.OnReadyToDebug(requestId));
            }

            /// <inheritdoc/>
            public void StopScript()
            {
                ScriptRemoteControl!.StopScript();
            }

            /// <inheritdoc/>
            public void SetClientPipeName(string value)
            {
                clientIpcPortName = value;
            }
        }

        /// <summary>
        /// This is the debugger-side control. Each deferred operation keeps its delegate in a
        /// dictionary keyed by request id until the matching callback arrives, and each dictionary
        /// has its own lock.
        /// </summary>
        public class ScriptDebuggerRemoteControl : IScriptRemoteControl,
            IScriptDebuggerRemoteControlClientCallback
        {
            private IScriptDebuggerRemoteControlServer server;

            private readonly Dictionary<string, ScriptCompiledDelegate> scriptCompiledDelegates =
                new();

            private readonly Dictionary<string, ScriptFinishedDelegate> scriptFinishedDelegates =
                new();

            private readonly Dictionary<string, StartDebugDelegate> startDebugDelegates =
                new();

            public ScriptDebuggerRemoteControl(IScriptDebuggerRemoteControlServer server)
            {
                this.server = server;
            }

            public void CompileScript(ScriptCompiledDelegate onScriptCompiled)
            {
                var requestId = GenerateRequestId();
                lock (scriptCompiledDelegates)
                {
                    // The delegate is registered before the server call, so a callback that
                    // arrives before that call returns still finds the entry.
                    scriptCompiledDelegates.Add(requestId, onScriptCompiled);
                }

                server.CompileScript(requestId);
            }

            public bool IsScriptRunning()
            {
                return server.IsScriptRunning();
            }

            public void OnScriptCompiled(string requestId, ScriptCompilationResult result)
            {
                lock (scriptCompiledDelegates)
                {
                    // The delegate runs under the lock and is then removed, so each request id is
                    // answered once; an id that is not in the dictionary makes the indexer throw
                    // KeyNotFoundException.
                    scriptCompiledDelegates[requestId](result);
                    scriptCompiledDelegates.Remove(requestId);
                }
            }

            public void OnScriptFinished(string requestId)
            {
                lock (scriptFinishedDelegates)
                {
                    scriptFinishedDelegates[requestId]();
                    scriptFinishedDelegates.Remove(requestId);
                }
            }

            public void OnReadyToDebug(string requestId)
            {
                lock (startDebugDelegates)
                {
                    startDebugDelegates[requestId]();
                    startDebugDelegates.Remove(requestId);
                }
            }

            public void StartScript(ScriptFinishedDelegate onScriptFinished)
            {
                var requestId = GenerateRequestId();

                lock (scriptFinishedDelegates)
                {
                    scriptFinishedDelegates.Add(requestId, onScriptFinished);
                }

                server.StartScript(requestId);
            }

            public void ReadyToDebug(StartDebugDelegate onStartDebug)
            {
                var requestId = GenerateRequestId();

                lock (startDebugDelegates)
                {
                    startDebugDelegates.Add(requestId, onStartDebug);
                }

                server.ReadyToDebug(requestId);
            }

            public void StopScript()
            {
                server.StopScript();
            }

            private static string GenerateRequestId()
            {
                // Format "N" gives 32 hex digits without hyphens, a new id for each request.
                return Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// Wraps a delegate in a MarshalByRefObject so it can be called across a remoting boundary;
        /// OnStartDebug does nothing when the delegate is null.
        /// </summary>
        public class ScriptDebuggerRemoteControlStartDebugCallbackSink : MarshalByRefObject
        {
            private StartDebugDelegate? onStartDebug;

            public ScriptDebuggerRemoteControlStartDebugCallbackSink(
                StartDebugDelegate onStartDebug)
            {
                this.onStartDebug = onStartDebug;
            }

            public void OnStartDebug()
            {
                onStartDebug?.Invoke();
            }
        }

        /// <summary>
        /// Same pattern for the compile-finished delegate, which passes the compilation result
        /// through.
        /// </summary>
        public class ScriptDebuggerRemoteControlCompileCallbackSink : MarshalByRefObject
        {
            private ScriptCompiledDelegate? onScriptCompiled;

            public ScriptDebuggerRemoteControlCompileCallbackSink(
                ScriptCompiledDelegate onScriptCompiled)
            {
                this.onScriptCompiled = onScriptCompiled;
            }

            public void OnScriptCompiled(ScriptCompilationResult result)
            {
                onScriptCompiled?.Invoke(result);
            }
        }

        /// <summary>
        /// Same pattern for the script-finished delegate.
        /// </summary>
        public class ScriptDebuggerRemoteControlStartCallbackSink : MarshalByRefObject
        {
            private ScriptFinishedDelegate? onScriptFinished;

            public ScriptDebuggerRemoteControlStartCallbackSink(
                ScriptFinishedDelegate onScriptFinished)
            {
                this.onScriptFinished = onScriptFinished;
            }

            public void OnScriptFinished()
            {
                onScriptFinished?.Invoke();
            }
        }

        /// <summary>
        /// Runs in the debugger process. It connects to the script server, opens its own pipe
        /// server for callbacks and returns the control that issues requests.
        /// </summary>
        public static IScriptDebuggerRemoteControl StartClient(
            string? ipcPortName = null, string? ipcObjectUri = null,
            string? ipcClientChannel = null)
        {
            var client = new Client(ipcPortName ?? DefaultIpcPortName);
            InitializeKnownTypes(client.KnownTypes);
            var remote = client.GetServiceProxy<IScriptDebuggerRemoteControlServer>();
            var clientChannel = ipcClientChannel ?? DefaultIpcClientChannel;
            // The server must learn the callback pipe name before its first callback, because its
            // client is created lazily from this name.
            remote.SetClientPipeName(clientChannel);
            var server = new Server(clientChannel);
            InitializeKnownTypes(server.KnownTypes);
            var control = new ScriptDebuggerRemoteControl(remote);
            server.RegisterService<IScriptDebuggerRemoteControlClientCallback>(control);
            // The server is started before returning, so the callback service is listening before
            // the caller issues any request.
            server.Start();
            ScriptRemoteControl = control;
            return control;
        }

        public static void StartServer(
            IScriptRemoteControl scriptControl, string? ipcPortName = null,
            string? ipcObjectUri = null, Func<string, int, NamedPipeServerStream>? pipeOpening = null)
        {
            // The control is stored first, so the registered server instance can reach the script
            // control as soon as the pipe server starts.
            ScriptRemoteControl = scriptControl;
            var server = new Server(ipcPortName ?? DefaultIpcPortName, pipeOpening);
            InitializeKnownTypes(server.KnownTypes);
            server.RegisterService<IScriptDebuggerRemoteControlServer>(new ScriptDebuggerRemoteControlServer());
            server.Start();
        }

        /// <summary>
        /// Adds ScriptCompilationResult to the known types of each client and server so it can
        /// travel as an argument of OnScriptCompiled.
        /// </summary>
        private static void InitializeKnownTypes(IList<Type> types)
        {
            types.Add(typeof(ScriptCompilationResult));
        }
    }
}
