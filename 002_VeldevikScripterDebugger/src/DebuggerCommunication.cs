/*
 * Connects a script debugger front end to the process that runs scripts, using two named pipes
 * from the EasyPipes library. StartServer hosts ScriptDebuggerRemoteControlServer on one pipe and
 * forwards each call to the local IScriptRemoteControl kept in the static field. StartClient
 * connects to that pipe, tells the server the name of a second pipe, and hosts its own
 * ScriptDebuggerRemoteControl there so the server can call back. Compile and start requests carry
 * a generated request id. The client stores the caller's delegate under that id, and the server's
 * completion callback returns the id so the matching delegate runs once and is removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EasyPipes;

namespace Veldevik.Scripter.Debugger
{
    public static class DebuggerCommunication
    {
        /// <summary>
        /// Pipe name used by StartServer, by StartClient when no name is given, and by the server's
        /// callback client when no client pipe name was set.
        /// </summary>
        const string DefaultIpcPortName = "ScriptDebuggerIpcServer";
        const string DefaultIpcClientChannel = "ClientChannel";

        /// <summary>
        /// Shared by both roles: in the server process it holds the control that compiles and runs
        /// scripts, and StartClient overwrites it with the client-side control.
        /// </summary>
        static IScriptRemoteControl scriptRemoteControl;

        public static IScriptDebuggerRemoteControl StartClient(string ipcPortName = null, string ipcObjectUri = null, string ipcClientChannel = null)
        {
            var client = new Client(ipcPortName ?? DefaultIpcPortName);

            InitializeKnownTypes(client.KnownTypes);

            IScriptDebuggerRemoteControlServer server = client.GetServiceProxy<IScriptDebuggerRemoteControlServer>();

            var clientChannelName = ipcClientChannel ?? DefaultIpcClientChannel;

            // Must reach the server before its first callback, because the server creates its
            // callback client on first use and caches it without rereading the name.
            server.SetClientPipeName(clientChannelName);

            // Second pipe in the opposite direction: the client now acts as a server so
            // OnScriptCompiled and OnScriptFinished can be pushed to it.
            var serverForClient = new Server(clientChannelName);

            InitializeKnownTypes(serverForClient.KnownTypes);

            var control = new ScriptDebuggerRemoteControl(server);
            // One object is both the caller-facing control and the callback target, so callbacks
            // reach the same dictionaries that its own requests filled.
            serverForClient.RegisterService<IScriptDebuggerRemoteControlClientCallback>(control);
            serverForClient.Start();

            scriptRemoteControl = control;

            return control;
        }

        /// <summary>
        /// ScriptCompilationResult crosses the pipe in OnScriptCompiled, so all four endpoints
        /// (both servers and both clients) register it as a known type.
        /// </summary>
        private static void InitializeKnownTypes(IList<Type> types)
        {
            types.Add(typeof(ScriptCompilationResult));
        }

        public static void StartServer(IScriptRemoteControl scriptControl, string ipcPortName = null, string ipcObjectUri = null)
        {
            scriptRemoteControl = scriptControl;

            var server = new Server(ipcPortName ?? DefaultIpcPortName);

            InitializeKnownTypes(server.KnownTypes);

            server.RegisterService<IScriptDebuggerRemoteControlServer>(new ScriptDebuggerRemoteControlServer());

            server.Start();
        }

        public interface IScriptDebuggerRemoteControlClientCallback
        {
            void OnScriptCompiled(string requestId, ScriptCompilationResult result);
            void OnScriptFinished(string requestId);
        }

        public class ScriptDebuggerRemoteControlServer : IScriptDebuggerRemoteControlServer
        {
            private string clientIpcPortName;
            private IScriptDebuggerRemoteControlClientCallback clientCallback;
            private Client client;

            /// <summary>
            /// Built lazily on the first completion callback and reused after that; the lock stops
            /// two concurrent callbacks from each building a client.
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
                // The lambda captures requestId so the compile result goes back tagged with the id
                // the client registered.
                scriptRemoteControl.CompileScript(r => { ClientCallback.OnScriptCompiled(requestId, r); });
            }

            public bool IsScriptRunning()
            {
                return scriptRemoteControl.IsScriptRunning();
            }

            public void StartScript(string requestId)
            {
                scriptRemoteControl.StartScript(() => { ClientCallback.OnScriptFinished(requestId); });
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

        public interface IScriptDebuggerRemoteControlServer
        {
            void SetClientPipeName(string value);
            void CompileScript(string requestId);
            void StartScript(string requestId);
            void StopScript();
            bool IsScriptRunning();
        }

        public class ScriptDebuggerRemoteControl : IScriptRemoteControl, IScriptDebuggerRemoteControlClientCallback
        {
            IScriptDebuggerRemoteControlServer server;
            /// <summary>
            /// Pending callbacks keyed by request id; an entry lives from its request until its
            /// completion callback, and each dictionary is locked on itself for every access.
            /// </summary>
            readonly Dictionary<string, ScriptCompiledDelegate> scriptCompiledDelegates = new Dictionary<string, ScriptCompiledDelegate>();
            readonly Dictionary<string, ScriptFinishedDelegate> scriptFinishedDelegates = new Dictionary<string, ScriptFinishedDelegate>();

            public ScriptDebuggerRemoteControl(IScriptDebuggerRemoteControlServer server)
            {
                this.server = server;
            }

            public void CompileScript(ScriptCompiledDelegate onScriptCompiled)
            {
                string requestId = GenerateRequestId();

                lock (scriptCompiledDelegates)
                {
                    // Registered before the request is sent so that a callback arriving quickly
                    // still finds its delegate.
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
                    // An unknown id makes the indexer throw KeyNotFoundException. The delegate
                    // runs under the lock, and the entry is removed only after it returns, so a
                    // delegate that throws leaves its entry in place.
                    scriptCompiledDelegates[requestId].Invoke(result);
                    scriptCompiledDelegates.Remove(requestId);
                }
            }

            public void OnScriptFinished(string requestId)
            {
                lock (scriptFinishedDelegates)
                {
                    scriptFinishedDelegates[requestId].Invoke();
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

            private static string GenerateRequestId()
            {
                // Format "N" gives 32 hexadecimal digits without hyphens; uniqueness keeps
                // overlapping requests from colliding in the dictionaries.
                return Guid.NewGuid().ToString("N");
            }
        }

        public class ScriptDebuggerRemoteControlCompileCallbackSink : MarshalByRefObject
        {
            ScriptCompiledDelegate onScriptCompiled;

            public ScriptDebuggerRemoteControlCompileCallbackSink(ScriptCompiledDelegate onScriptCompiled)
            {
                this.onScriptCompiled = onScriptCompiled;
            }

            public void OnScriptCompiled(ScriptCompilationResult result)
            {
                if (onScriptCompiled != null)
                    onScriptCompiled(result);
            }
        }

        public class ScriptDebuggerRemoteControlStartCallbackSink : MarshalByRefObject
        {
            ScriptFinishedDelegate onScriptFinished;

            public ScriptDebuggerRemoteControlStartCallbackSink(ScriptFinishedDelegate onScriptFinished)
            {
                this.onScriptFinished = onScriptFinished;
            }

            public void OnScriptFinished()
            {
                if (onScriptFinished != null)
                    onScriptFinished();
            }
        }
    }
}
