/*
 * Converts agent results to and from XML strings with DataContractSerializer so they can cross the
 * process boundary as one string: the agent side serializes, and the debugger deserializes the
 * string read from the eval result. ResultData carries either an array of ResultItemData or an
 * error message for the whole request.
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
            // The serializer is built for T alone, so Deserialize must be called with the same
            // type that was serialized.
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using StringReader stringReader = new StringReader(data);
            using XmlReader reader = XmlReader.Create(stringReader);
            return (T)serializer.ReadObject(reader);
        }

        public static string Serialize<T>(T data)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using StringWriter stringWriter = new StringWriter();
            // The XmlWriter is disposed in its own block so its output is flushed into the
            // StringWriter before ToString reads it.
            using (XmlWriter writer = XmlWriter.Create(stringWriter))
            {
                serializer.WriteObject(writer, data);
            }

            return stringWriter.ToString();
        }

        [DataContract]
        public class ResultItemData
        {
            /// <summary>
            /// Constructor for an item whose evaluation failed: only name, indices and error
            /// message are set, the rest keep their defaults.
            /// </summary>
            public ResultItemData(
                string name, int[] indicesInArray, string errorMessage)
            {
                Name = name;
                IndicesInArray = indicesInArray;
                ErrorMessage = errorMessage;
            }

            public ResultItemData()
            {
            }

            public ResultItemData(string name, int[] indicesInArray, string valueString, bool hasChildren,
                string typeFullName, EvaluatedMemberKind memberKind, EvaluatedMemberVisibility visibility, bool isStatic)
            {
                Name = name;
                IndicesInArray = indicesInArray;
                ValueString = valueString;
                HasChildren = hasChildren;
                TypeFullName = typeFullName;
                MemberKind = memberKind;
                MemberVisibility = visibility;
                IsStatic = isStatic;
            }

            [DataMember] public string Name { get; set; }

            [DataMember] public int[] IndicesInArray { get; set; }

            [DataMember] public string ValueString { get; set; }

            [DataMember] public bool HasChildren { get; set; }

            [DataMember] public string TypeFullName { get; set; }

            [DataMember] public EvaluatedMemberKind MemberKind { get; set; }

            [DataMember] public EvaluatedMemberVisibility MemberVisibility { get; set; }

            [DataMember] public bool IsStatic { get; set; }

            [DataMember] public string ErrorMessage { get; set; }
        }

        [DataContract]
        public class ResultData
        {
            public ResultData(ResultItemData[] items)
            {
                Items = items;
            }

            /// <summary>
            /// Carries a failure for the whole request, such as the text of an exception caught on
            /// the agent side.
            /// </summary>
            public ResultData(string errorMessage)
            {
                ErrorMessage = errorMessage;
            }

            public ResultData()
            {
            }

            [DataMember] public ResultItemData[] Items { get; set; }

            [DataMember] public string ErrorMessage { get; set; }
        }
    }
}
