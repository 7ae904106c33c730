/*
 * Data contracts and XML helpers that carry evaluation results from the agent in the debuggee back
 * to the debugger as a single string. The agent side calls Serialize and the debugger side calls
 * Deserialize with the same type. Both processes use these classes from the same assembly, so the
 * contract matches on both ends.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Veldevik.Scripter.Debugger.ExpressionEvaluation.AgentInjection
{
    internal static class InjectedAgentDto
    {
        public static T Deserialize<T>(string data)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var dataStream = new StringReader(data))
            {
                using (var reader = XmlReader.Create(dataStream))
                {
                    return (T) serializer.ReadObject(reader);
                }
            }
        }

        public static string Serialize<T>(T data)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (StringWriter dataStream = new StringWriter())
            {
                // The XmlWriter is disposed before the StringWriter is read, so its buffered
                // output is flushed into the text.
                using (var writer = XmlWriter.Create(dataStream))
                {
                    serializer.WriteObject(writer, data);
                }

                return dataStream.ToString();
            }
        }

        /// <summary>
        /// An item takes one of two shapes: an error item with only name, index and ErrorMessage,
        /// or a value item with everything except ErrorMessage. Consumers check ErrorMessage first
        /// to tell them apart.
        /// </summary>
        [DataContract]
        public class ResultItemData
        {
            public ResultItemData(string name, int indexInArray, string errorMessage)
            {
                this.Name = name;
                this.IndexInArray = indexInArray;
                this.ErrorMessage = errorMessage;
            }

            public ResultItemData(string name, int indexInArray, string valueString, bool hasChildren,
                string typeFullName, EvaluatedMemberKind memberKind, EvaluatedMemberVisibility visibility, bool isStatic)
            {
                this.Name = name;
                this.IndexInArray = indexInArray;
                this.ValueString = valueString;
                this.HasChildren = hasChildren;
                this.TypeFullName = typeFullName;
                this.MemberKind = memberKind;
                this.MemberVisibility = visibility;
                this.IsStatic = isStatic;
            }

            public ResultItemData()
            {
            }

            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public int IndexInArray { get; set; }

            [DataMember]
            public string ValueString { get; set; }

            [DataMember]
            public bool HasChildren { get; set; }

            [DataMember]
            public string TypeFullName { get; set; }

            [DataMember]
            public EvaluatedMemberKind MemberKind { get; set; }

            [DataMember]
            public EvaluatedMemberVisibility MemberVisibility { get; set; }

            [DataMember]
            public bool IsStatic { get; set; }

            [DataMember]
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Either Items or ErrorMessage is set. The error constructor leaves Items null, so callers
        /// must check ErrorMessage before reading Items.
        /// </summary>
        [DataContract]
        public class ResultData
        {
            public ResultData(ResultItemData[] items)
            {
                this.Items = items;
            }

            public ResultData(string errorMessage)
            {
                this.ErrorMessage = errorMessage;
            }

            public ResultData()
            {
            }

            [DataMember]
            public ResultItemData[] Items { get; set; }

            [DataMember]
            public string ErrorMessage { get; set; }
        }
    }
}
