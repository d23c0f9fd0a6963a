/*
 * Carries platform events to the cloud and lets abstract-typed values pass through Json.NET.
 * CloudReportCommand names the report kinds, and CloudReportService binds reports to one
 * platform's id before handing them to the shared CloudProvider. AbstractObjectJsonConverter
 * writes and reads subclasses of a base type with a type tag, so the concrete class survives the
 * round trip. The converter learns the subclasses and their public members by reflection once, at
 * construction, and uses those tables for every later read and write.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using Calabash.Platform.ServiceContract;
using Calabash.Platform.Model;
using Calabash.Platform.Common;
using System.Net.Http;
using Calabash.Platform.Protocol.ServerContract;



namespace Calabash.Platform.Common
{
    /// <summary>
    /// Each value equals its field's name; passed as a cmdType, it becomes the last path segment of
    /// the report URL. Most come in pairs: a fetch-error notice and a changed-list notice for one
    /// kind of platform data.
    /// </summary>
    internal static class CloudReportCommand
    {
        internal static string GetFaceListError = "GetFaceListError";
        internal static string FaceListChanged = "FaceListChanged";

        internal static string GetGiftListError = "GetGiftListError";
        internal static string GiftListChanged = "GiftListChanged";

        internal static string GetRoomGiftListError = "GetRoomGiftListError";
        internal static string RoomGiftListChanged = "RoomGiftListChanged";

        internal static string NewGift = "NewGift";


        internal static string GetUserGradeListError = "GetUserGradeListError";
        internal static string UserGradeListChanged = "UserGradeListChanged";

        internal static string GetUserTitleListError = "GetUserTitleListError";
        internal static string UserTitleListChanged = "UserTitleListChanged";

        internal static string GetUserTitleTypeListError = "GetUserTitleTypeListError";
        internal static string UserTitleTypeListChanged = "UserTitleTypeListChanged";


        internal static string GetServerEndpointListError = "GetServerEndpointListError";
        internal static string ServerEndpointListChanged = "ServerEndpointListChanged";

        internal static string GetFollowActionListError = "GetFollowActionListError";
        internal static string FollowActionListChanged = "FollowActionListChanged";

        internal static string GetJoinActionListError = "GetJoinActionListError";
        internal static string JoinActionListChanged = "JoinActionListChanged";

        internal static string GetJoinTransportListError = "GetJoinTransportListError";
        internal static string JoinTransportListChanged = "JoinTransportListChanged";

        internal static string GetSendActionListError = "GetSendActionListError";
        internal static string SendActionListChanged = "SendActionListChanged";


        internal static string ProtocolAnalysisError = "ProtocolAnalysisError";
        internal static string RoomInfoMessage = "RoomInfoMessage";
    }
}

namespace Calabash.Platform.Common
{
    /// <summary>
    /// Adapts ICloudReportService to one platform: callers give only the command and content, and
    /// the descriptor's Id fills in the platform.
    /// </summary>
    internal class CloudReportService : ICloudReportService
    {
        private readonly PlatformDescriptor descriptor;
        internal CloudReportService(PlatformDescriptor descriptor)
        {
            this.descriptor = descriptor;
        }

        void ICloudReportService.Report(string cmdType, object content)
        {
            CloudProvider.Instance.Report(descriptor.Id, cmdType, content);
        }
    }
}

namespace Calabash.Platform.Common
{
    /// <summary>
    /// Json.NET converter for T and every class assignable to it. Each object is written as a JSON
    /// object whose first property, named by typeTagName, holds the class's tag, followed by its
    /// public members. Reading uses the tag to pick the class to create and then fills members by
    /// name.
    /// </summary>
    internal class AbstractObjectJsonConverter<T> : JsonConverter where T:class
    {
        /// <summary>
        /// Tag lookups in both directions, built once in the constructor.
        /// </summary>
        private Dictionary<Type, string> TypeTagMap = new Dictionary<Type, string>();
        private Dictionary<string, Type> TagTypeMap = new Dictionary<string, Type>();
        /// <summary>
        /// Default tag rule: removes the base class name from the class name, so a class
        /// FooServerEndpoint under base ServerEndpoint is tagged Foo.
        /// </summary>
        private string GetTypeValueName(string abstractClassName, string className)
        {
            return className.Replace(abstractClassName, "").Trim();
        }

        /// <summary>
        /// For each class: delegates that get or set each public member by name, and each member's
        /// declared type, used to deserialize its value.
        /// </summary>
        private Dictionary<Type, Dictionary<string, Func<object, object>>> ObjectReaders = new Dictionary<Type, Dictionary<string, Func<object, object>>>();
        private Dictionary<Type, Dictionary<string, Action<object, object>>> ObjectSetters = new Dictionary<Type, Dictionary<string, Action<object, object>>>();

        private Dictionary<Type, Dictionary<string,Type>> ObjectMemberTypes = new Dictionary<Type, Dictionary<string,Type>>();

        private string typeTagName;
        private Func<string,string,string> typeValueNameFun = null;
        private Type abstractType = typeof(T);

        /// <summary>
        /// Scans every type in every loaded assembly for ones assignable to T, T itself included;
        /// two classes with the same tag make ToDictionary throw an ArgumentException here.
        /// typeTagName defaults to type, and typeValueNameFun defaults to GetTypeValueName.
        /// </summary>
        public AbstractObjectJsonConverter(string typeTagName = null, Func<string,string,string> typeValueNameFun = null)
        {
            this.typeValueNameFun = typeValueNameFun == null ? GetTypeValueName : typeValueNameFun;
            this.typeTagName = string.IsNullOrEmpty(typeTagName) ? "type" : typeTagName;
            var types = (from p in AppDomain.CurrentDomain.GetAssemblies().SelectMany(p => p.GetTypes())
                         where abstractType.IsAssignableFrom(p)
                         select p).ToList();
           // A deferred query: it is enumerated again by each map and by the loop below, so the
           // tag function runs once per class each time.
           var temp =  from p in types
                        select new
                        {
                            Type = p,
                            Tag = this.typeValueNameFun(abstractType.Name, p.Name),
                            Fields = p.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance),
                            Properties = p.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)

                        };
           TypeTagMap = (from p in temp
                      select new
                      {
                          p.Type,
                          p.Tag
                      }).ToDictionary(p => p.Type, p => p.Tag);
           TagTypeMap = (from p in temp
                        select new
                        {
                            p.Type,
                            p.Tag
                        }).ToDictionary(p => p.Tag, p => p.Type);


            
            foreach (var item in temp)
            {
                var reader = new Dictionary<string,Func<object,object>>();
                var setter = new Dictionary<string,Action<object,object>>();

                var  memberType = new Dictionary<string,Type>();

                // Each property's type is recorded beside its accessors, so ReadJson deserializes
                // a value by the member's declared type.
                item.Properties.ToList().ForEach(x => 
                    {
                        if(x.GetGetMethod().IsPublic)
                            reader.Add(x.Name,o => x.GetValue(o, null));

                        if(x.GetSetMethod().IsPublic)
                            setter.Add(x.Name,(o,v) => x.SetValue(o,v,null));

                        memberType.Add(x.Name,x.PropertyType);
                    });

                // Public fields are readable and writable, so each gets both a reader and a
                // setter.
                item.Fields.ToList().ForEach(x => 
                    {
                        reader.Add(x.Name,o => x.GetValue(o));
                        setter.Add(x.Name, (o,v) => x.SetValue(o,v));
                        memberType.Add(x.Name,x.FieldType);
                    });
                ObjectReaders.Add(item.Type, reader);
                ObjectSetters.Add(item.Type, setter);
                ObjectMemberTypes.Add(item.Type, memberType);
            }
        }       

        

        /// <summary>
        /// Matches T and all its subclasses, so Json.NET routes every such value through this
        /// converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return abstractType.IsAssignableFrom(objectType);
        }

        /// <summary>
        /// Expects the reader on the object's StartObject, and recognises the type tag only as the
        /// first property; a tag absent from TagTypeMap makes the lookup throw
        /// KeyNotFoundException. With a class FooServerEndpoint that has a Port member,
        /// {"type":"Foo","Port":80} creates that class and sets Port to 80.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            object result = null;
            var depth = reader.Depth;
            reader.Read();

            string typeTag = string.Empty;
            if (reader.TokenType == JsonToken.PropertyName && reader.Value as string == typeTagName)
            {
                reader.Read();
                typeTag = reader.Value as string;
            }

            var realType = TagTypeMap[typeTag];
            result = Activator.CreateInstance(realType);
            var memberTypes = ObjectMemberTypes.ContainsKey(realType) ? ObjectMemberTypes[realType] : new Dictionary<string, Type>(); 
            var setters = ObjectSetters.ContainsKey(realType) ? ObjectSetters[realType] : new Dictionary<string, Action<object, object>>();
            // Deserialize leaves the reader on a nested value's closing token one level deeper, so
            // the depth is compared too: for {"type":"Foo","Inner":{...}}, the loop passes Inner's
            // EndObject and stops only at the outer one.
            do
            {
                reader.Read();
                if(reader.TokenType == JsonToken.PropertyName)
                {
                    var memberName = reader.Value as string;
                    reader.Read();

                    if(memberTypes.ContainsKey(memberName))
                    {
                        var type = memberTypes[memberName];
                        var value = serializer.Deserialize(reader,type);                        
                        if(setters.ContainsKey(memberName))
                        {
                            setters[memberName](result,value);
                        }
                    }
                    else
                    {
                        // Unknown members are read and dropped, so the reader moves past their
                        // value.
                        serializer.Deserialize(reader);
                    }
                }

            } while (reader.TokenType != JsonToken.EndObject || depth != reader.Depth);
            return result;
        }

        /// <summary>
        /// The tag is written first because ReadJson looks for it only as the first property;
        /// members follow in the order the reader table was built.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
            }
            else
            {
                var type = value.GetType();
                writer.WriteStartObject();

                writer.WritePropertyName(typeTagName);
                serializer.Serialize(writer, TypeTagMap[type]);



                foreach (var kv in ObjectReaders[type])
                {
                    writer.WritePropertyName(kv.Key);
                    serializer.Serialize(writer, kv.Value(value));
                }

                writer.WriteEndObject();
            }
        }

        
    }
}
