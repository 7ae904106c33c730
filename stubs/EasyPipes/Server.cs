// Replacement for the EasyPipes library (named pipes with interface proxies), which no registry here
// serves: a server that answers the calls made to the services registered with it. It keeps several
// listeners, so that a call back can arrive while a call is in progress.
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace EasyPipes
{
    public class Server
    {
        private const int ListenerCount = 4;
        private readonly string pipeName;
        private readonly Func<string, int, NamedPipeServerStream> pipeOpening;
        private readonly Dictionary<string, object> services = new Dictionary<string, object>();

        /// <param name="pipeOpening">Opens a listener of the pipe, given its name and the number of listeners; <c>null</c> opens a plain one.</param>
        public Server(string pipeName, Func<string, int, NamedPipeServerStream> pipeOpening = null)
        {
            this.pipeName = pipeName;
            this.pipeOpening = pipeOpening;
        }

        /// <summary>
        /// Gets the types, beside primitive ones, that the calls' parameters and return values may have.
        /// </summary>
        public IList<Type> KnownTypes { get; } = new List<Type>();

        public void RegisterService<T>(T service)
        {
            lock (services)
            {
                services[typeof(T).FullName] = service;
            }
        }

        public void Start()
        {
            for (var i = 0; i < ListenerCount; i++)
            {
                new Thread(Listen) { IsBackground = true, Name = pipeName }.Start();
            }
        }

        private void Listen()
        {
            while (true)
            {
                using (var pipe = pipeOpening?.Invoke(pipeName, ListenerCount) ?? new NamedPipeServerStream(
                    pipeName, PipeDirection.InOut, ListenerCount, PipeTransmissionMode.Byte, PipeOptions.None))
                {
                    pipe.WaitForConnection();
                    try
                    {
                        Answer(PipeMessage.Read(pipe, KnownTypes)).Write(pipe, KnownTypes);
                    }
                    catch (System.IO.IOException)
                    {
                        // The client went away.
                    }
                }
            }
        }

        private PipeMessage Answer(PipeMessage call)
        {
            try
            {
                object service;
                lock (services)
                {
                    services.TryGetValue(call.Service, out service);
                }

                var values = call.Values ?? new object[0];
                var method = service?.GetType().GetInterfaces()
                    .Where(x => x.FullName == call.Service).SelectMany(x => new[] { x }.Concat(x.GetInterfaces()))
                    .SelectMany(x => x.GetMethods())
                    .FirstOrDefault(x => x.Name == call.Method && x.GetParameters().Length == values.Length);
                if (method == null)
                {
                    return new PipeMessage { Error = string.Format("No service {0} with method {1}.", call.Service, call.Method) };
                }

                return new PipeMessage { Values = new[] { method.Invoke(service, values) } };
            }
            catch (TargetInvocationException ex)
            {
                return new PipeMessage { Error = ex.InnerException.Message };
            }
        }
    }
}
