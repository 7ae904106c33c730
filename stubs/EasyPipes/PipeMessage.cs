// Replacement for the EasyPipes library (named pipes with interface proxies), which no registry here
// serves: the messages of a call, serialised with DataContractSerializer and sent with a length prefix.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace EasyPipes
{
    [DataContract]
    internal class PipeMessage
    {
        /// <summary>
        /// Gets or sets the interface of the service a call is made to.
        /// </summary>
        [DataMember]
        public string Service { get; set; }

        [DataMember]
        public string Method { get; set; }

        /// <summary>
        /// Gets or sets the parameters of a call, or the return value of its answer as its only element.
        /// </summary>
        [DataMember]
        public object[] Values { get; set; }

        /// <summary>
        /// Gets or sets the error the call ended with, in an answer.
        /// </summary>
        [DataMember]
        public string Error { get; set; }

        public static PipeMessage Read(Stream stream, IEnumerable<Type> knownTypes)
        {
            var reader = new BinaryReader(stream);
            var data = reader.ReadBytes(reader.ReadInt32());
            return (PipeMessage)new DataContractSerializer(typeof(PipeMessage), knownTypes).ReadObject(new MemoryStream(data));
        }

        public void Write(Stream stream, IEnumerable<Type> knownTypes)
        {
            var data = new MemoryStream();
            new DataContractSerializer(typeof(PipeMessage), knownTypes).WriteObject(data, this);
            var writer = new BinaryWriter(stream);
            writer.Write((int)data.Length);
            writer.Write(data.ToArray());
            writer.Flush();
        }
    }
}
