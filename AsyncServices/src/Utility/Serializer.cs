/*
 * Saves an object graph to a file as DataContractSerializer XML and reads it back, using the Xrm
 * SDK's KnownTypesResolver in both directions so that SDK types inside the graph resolve. When
 * writing, a surrogate replaces any Entity-derived object with a base Entity, so early-bound
 * classes are stored in late-bound form.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Microsoft.Xrm.Sdk;
using System;
using System.CodeDom;
using System.Reflection;
using System.Collections.ObjectModel;

namespace Utility
{
    public class Serializer
    {
        /// <summary>
        /// A null value writes nothing and leaves any existing file untouched; otherwise
        /// FileMode.Create replaces the file's contents.
        /// </summary>
        public void SerializeObject(string filename, object value)
        {
            if (value == null)
            {
                return;
            }
  
            using (Stream stream = File.Open(filename, FileMode.Create))
            {
                // The arguments mean no extra known types, no limit on the object count, ignored
                // extension data, and no reference preservation, so an object reached twice in the
                // graph is written twice.
                DataContractSerializer dcSerializer = new DataContractSerializer(value.GetType(),
                    null,
                    int.MaxValue,
                    true,
                    false,
                    new Serializer.StrongToLooseTypeSurrogate(),
                    new Microsoft.Xrm.Sdk.KnownTypesResolver());

                dcSerializer.WriteObject(stream, value);
                stream.Close();
            }
        }

        public object DeSerializeObject(string filename,Type type)
        {
            using (Stream stream = File.Open(filename, FileMode.Open))
            {
                // Reading uses the same resolver as writing, with no surrogate. The type must be
                // the late-bound form that was written, and a missing file throws
                // FileNotFoundException.
                DataContractSerializer dcSerializer = new DataContractSerializer(type,
                    new DataContractSerializerSettings { DataContractResolver = new Microsoft.Xrm.Sdk.KnownTypesResolver() });
                return dcSerializer.ReadObject(stream);                
            }
        }

        /// <summary>
        /// Surrogate that writes entities as late bound Entity instances during serialization
        /// </summary>
        private sealed class StrongToLooseTypeSurrogate : IDataContractSurrogate
        {
            /// <summary>
            /// Only GetObjectToSerialize changes anything. The other members return their input or
            /// null, so contracts and reading stay as the serializer would have them.
            /// </summary>
            public object GetCustomDataToExport(Type clrType, Type dataContractType)
            {
                return null;
            }

            public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType)
            {
                return null;
            }

            public Type GetDataContractType(Type type)
            {
                return type;
            }

            public object GetDeserializedObject(object obj, Type targetType)
            {
                return obj;
            }

            public void GetKnownCustomDataTypes(Collection<Type> customDataTypes)
            {
            }

            /// <summary>
            /// Called for each object as it is written. An instance of Entity or any subclass goes
            /// through ToEntity&lt;Entity&gt;, so its contract is written as Entity, and reading it
            /// back needs no early-bound class. Every other object, including null, is returned
            /// unchanged.
            /// </summary>
            public object GetObjectToSerialize(object obj, Type targetType)
            {
                if (obj != null && typeof(Entity).IsAssignableFrom(obj.GetType()))
                {
                    return ((Entity)obj).ToEntity<Entity>();
                }

                else
                    return obj;

            }

            public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData)
            {
                return null;
            }

            public CodeTypeDeclaration ProcessImportedType(CodeTypeDeclaration typeDeclaration, CodeCompileUnit compileUnit)
            {
                return typeDeclaration;
            }
        }
    }

}
