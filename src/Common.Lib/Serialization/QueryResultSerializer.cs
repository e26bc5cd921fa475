/*
 * Turns query results and their entities into one delimited text and reads that text back into
 * typed results. On the writing side, AddQueryResult feeds entities through AddEntity, which gives
 * each a running integer code and lets the entity report its fields back through AddEntityProperty
 * and AddChildrenEntityProperty. Child references are turned into codes only after every entity is
 * in, and ToString then joins the header, secondary nodes, entities grouped by type and image data
 * with the separator constants. On the reading side, DeserializeQueryResult splits on the same
 * separators, builds entities through MetadataHandler constructors, and runs the child assignments
 * queued by the Register methods once every entity is known by code. String values have separator
 * characters swapped for wildcard tokens on write and restored on read, so user text cannot break
 * the splits.
 */
using Common.Lib.Core;
using Common.Lib.Infrastructure;
using Common.Lib.Infrastructure.ActionsResults;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Common.Lib.Serialization
{
    /// <summary>
    /// One instance holds the state of a single write or read: the code maps, child records and
    /// queued actions are never cleared, so use a fresh instance for each result.
    /// </summary>
    public class QueryResultSerializer : IQueryResultSerializer, IDependencyInjectable, IDisposable
    {
        /// <summary>
        /// Used by EncodeTo64(string) and DecodeFrom64 to convert between text and UTF-8 bytes.
        /// </summary>
        public static UTF8Encoding Encoder = new UTF8Encoding();

        /*codigo del nodo entidades principales + entidades secundarias*/
        public static string MainAndSecondaryNodesSeparator = "·";
        /*separador entre lista de entidades principales e entidades*/
        public static string NodeTypeSeparator = "]";
        /*separador entre tipo, añadiendo el MetadataHandler.Models[index] */
        public static string EntityTypesSeparator = "~";
        /*separador entre codigo de entidad secundarias e las entidades secundarias*/
        public static string NodeCodeSeparator = "]";
        /*separador entre elementos da entidade unitaria*/
        public static string FieldSeparator = "|";
        /*separador entre metadataId e valor*/
        public static string ValueSeparator = "¬";
        /// <summary>
        /// Cache behind DefaultQueryResultSuccess, filled on first read.
        /// </summary>
        private static string? _defaultQueryResultSuccess = null;
        /*separador entre resultado da consulta e entidades retornadas*/
        public static string QueryResultSeparator = "{";
        /*separador entre entidades*/
        public static string NodeSeparator = "}";
        /*separador entre ids dunha entidade nun campo coleccion*/
        public static string IdArraySeparator = ",";

        /// <summary>
        /// Keys are the separator characters plus "["; AddWildcards replaces each key in a string
        /// value with its token, so a value such as "a|b" no longer splits on "|". The initializer
        /// reads the separator fields, which works because static field initializers run in textual
        /// order and those fields are declared above; moved above them, the keys would be null and
        /// type initialization would fail. No token contains any separator character, so the order
        /// of replacements cannot change the result.
        /// </summary>
        public static Dictionary<string, string> Wildcards = new Dictionary<string, string>
        {
                {MainAndSecondaryNodesSeparator,"$$P_U:N_T:O$$"},
                {FieldSeparator,"$$B_A:R_R:A$$" },
                {ValueSeparator,"$$G_A:N_CHI:TO$$" },
                {EntityTypesSeparator,"$$A_P:OS_TRO:FE$$" },
                {IdArraySeparator,"$$C_O:M_A$$" },
                {"[","$$C_O:R_CH1$$" },
                {NodeCodeSeparator,"$$C_O:R_CH2$$" },
                {QueryResultSeparator,"$$LL_A:V_E1$$" },
                {NodeSeparator,"$$LL_A:V_E2$$"}
        };
        /// <summary>
        /// Same keys, each token wrapped in one more "$" on both sides; AddWildcards never writes
        /// these, but ReplaceWildcards restores both sets.
        /// </summary>
        public static Dictionary<string, string> WildcardsJs = new Dictionary<string, string>
        {
                {MainAndSecondaryNodesSeparator,"$$$P_U:N_T:O$$$"},
                {FieldSeparator,"$$$B_A:R_R:A$$$" },
                {ValueSeparator,"$$$G_A:N_CHI:TO$$$" },
                {EntityTypesSeparator,"$$$A_P:OS_TRO:FE$$$" },
                {IdArraySeparator,"$$$C_O:M_A$$$" },
                {"[","$$$C_O:R_CH1$$$" },
                {NodeCodeSeparator,"$$$C_O:R_CH2$$$" },
                {QueryResultSeparator,"$$$LL_A:V_E1$$$" },
                {NodeSeparator,"$$$LL_A:V_E2$$$"}
        };
        /*each wildcard, JS and plain, with its separator; the pattern tries the JS one first*/
        private static Dictionary<string, string> SeparatorsByWildcard = WildcardsJs.Concat(Wildcards).ToDictionary(x => x.Value, x => x.Key);
        /// <summary>
        /// Regex.Escape is needed because every token contains "$", which a regular expression
        /// reads as an end anchor.
        /// </summary>
        private static Regex WildcardsPattern = new Regex(string.Join("|", WildcardsJs.Values.Concat(Wildcards.Values).Select(Regex.Escape)));
        private static bool _isComaFormatInit = false;
        private static bool _isComaUsedInDoubles = false;
        /// <summary>
        /// Formats 8.8 with the current culture and looks for "," to learn whether the culture uses
        /// a decimal comma. The answer is cached at first read, so a culture change after that is
        /// not seen; AdaptValue and ParseDouble use it to keep "." in the text.
        /// </summary>
        public static bool IsComaUsedInDoubles
        {
            get
            {
                if (!_isComaFormatInit)
                {
                    _isComaFormatInit = true;
                    string val = (8.8).ToString();
                    _isComaUsedInDoubles = val.Contains(",");
                }
                return _isComaUsedInDoubles;
            }
        }

        /// <summary>
        /// Serialized form of a bare success result with ResultNum 1, built once through
        /// CommonSerializer.SerializeAction; both deserializers compare their input with it and
        /// return a success without parsing when it matches.
        /// </summary>
        public static string DefaultQueryResultSuccess
        {
            get
            {
                if (_defaultQueryResultSuccess == null)
                {
                    _defaultQueryResultSuccess = CommonSerializer.SerializeAction(new QueryResult
                    {
                        IsSuccess = true,
                        ResultNum = 1
                    });
                }
                return _defaultQueryResultSuccess;
            }
        }

        /// <summary>
        /// Header source for ToString; while AddQueryResult has not been called it is null and
        /// ToString writes no header.
        /// </summary>
        private QueryResult QueryResult { get; set; }
        public IDependencyContainer? DepCon { get; set; }
        /// <summary>
        /// Next code to hand out; AddEntity assigns 0, 1, 2 and so on in the order entities are
        /// first added.
        /// </summary>
        private int AllEntitiesCounter = 0;
        /// <summary>
        /// Entity id to code; filled by AddEntity when writing and by the deserializers when
        /// reading, and used to turn child ids into codes.
        /// </summary>
        private Dictionary<Guid, int> AllEntitiesCodesById { get; set; } = new Dictionary<Guid, int>();
        /// <summary>
        /// Code to entity, filled only while reading; the queued child actions look children up
        /// here.
        /// </summary>
        private Dictionary<int, Entity> AllEntitiesByCode { get; set; } = new Dictionary<int, Entity>();
        /// <summary>
        /// Type name, then entity id, then that entity's "metadataId¬value" field strings, in the
        /// order ToString writes them.
        /// </summary>
        private Dictionary<string?, Dictionary<Guid, List<string>>> MainNodes { get; set; }
        /// <summary>
        /// Secondary node code to its field strings; ToString writes these before the main nodes.
        /// </summary>
        private Dictionary<int, List<string>> SecondaryNodes { get; set; }
        /// <summary>
        /// Secondary node code, as text, to its raw field text, rebuilt by each deserializer call;
        /// GetRow, GetRows and GetRowData read it, so they work only after a DeserializeQueryResult
        /// call on this instance.
        /// </summary>
        private Dictionary<string, string>? SecondaryNodesStrings { get; set; }

        /// <summary>
        /// Image data keyed by ImageId; ToString writes the values in the last section.
        /// </summary>
        private Dictionary<string, ReferencedImageData> ReferencedImagesData { get; set; }

        /// <summary>
        /// One child reference reported while writing, kept until AddQueryResult has added every
        /// entity, since ids can be turned into codes only then.
        /// </summary>
        internal struct ChildrenData
        {
            internal string ParentType;
            internal Guid ParentId;
            internal int MetadataId;
            internal string PropertyTypeName;
            internal List<Guid> Ids;
        }

        private List<ChildrenData> ChildrenDataList { get; set; } = new List<ChildrenData>();

        /// <summary>
        /// Filled by the Register methods while entities deserialize; run in order after every type
        /// section has been read, so a child of a type listed later still resolves.
        /// </summary>
        private List<Action> ChildrenAssignActions { get; set; } = new List<Action>();

        private int SecondaryNodeCode = 0;

        public QueryResultSerializer()
        {
            MainNodes = new Dictionary<string, Dictionary<Guid, List<string>>>();
            ReferencedImagesData = new Dictionary<string, ReferencedImageData>();
            SecondaryNodes = new Dictionary<int, List<string>>();
        }

        /// <summary>
        /// Creates the type bucket on demand. An id already present under the same type is ignored,
        /// so an entity reached twice is written once; an id already coded under a different type
        /// name makes AllEntitiesCodesById.Add throw.
        /// </summary>
        public void AddEntity(Entity entity, bool includeChildren)
        {
            if (!MainNodes.ContainsKey(entity.TypeName))
                MainNodes.Add(entity.TypeName, new Dictionary<Guid, List<string>>());

            if (!MainNodes[entity.TypeName].ContainsKey(entity.Id))
            {
                AllEntitiesCodesById.Add(entity.Id, AllEntitiesCounter++);
                // The field list must exist before entity.Serialize runs, because
                // AddEntityProperty and AddQueryResult append to MainNodes[type][id] and would
                // throw KeyNotFoundException otherwise.
                MainNodes[entity.TypeName].Add(entity.Id, new List<string>());
                entity.Serialize(this, includeChildren);
            }
        }

        /// <summary>
        /// ToString therefore writes one entry per ImageId, holding the last object added for it.
        /// </summary>
        public void AddReferencedImageData(ReferencedImageData refImg)
        {
            if (!ReferencedImagesData.ContainsKey(refImg.ImageId))
                ReferencedImagesData.Add(refImg.ImageId, refImg);

            //instead of returning an error we just overwrite it
            else ReferencedImagesData[refImg.ImageId] = refImg;
        }

        /// <summary>
        /// Appends one field to an entity already registered by AddEntity; metadata 2 with value 5
        /// gives "2¬5". An unregistered type or id throws KeyNotFoundException.
        /// </summary>
        public void AddEntityProperty(string parentType, Guid parentId, int metadataId, object value)
        {
            var pairValueString = GetPairValue(metadataId.ToString(), value);
            MainNodes[parentType][parentId].Add(pairValueString);
        }

        /// <summary>
        /// Records a collection reference instead of writing it, because the children may not have
        /// codes yet; AddQueryResult later writes it as a list of codes.
        /// </summary>
        public void AddChildrenEntityProperty(string parentType, Guid parentId, int metadataId, string propertyTypeName, List<Guid> ids)
        {
            ChildrenDataList.Add(new ChildrenData
            {
                ParentType = parentType,
                ParentId = parentId,
                MetadataId = metadataId,
                PropertyTypeName = propertyTypeName,
                Ids = ids
            });
        }

        /// <summary>
        /// Single-child form, stored as a one-element id list so it is written the same way as a
        /// collection.
        /// </summary>
        public void AddChildrenEntityProperty(string parentType, Guid parentId, int metadataId, string propertyTypeName, Guid id)
        {
            ChildrenDataList.Add(new ChildrenData
            {
                ParentType = parentType,
                ParentId = parentId,
                MetadataId = metadataId,
                PropertyTypeName = propertyTypeName,
                Ids = new List<Guid> { id }
            });
        }

        public void AddEntityChanges(Core.Tracking.EntityChanges entityChanges, Guid mainEntityId)
        {
        }

        /// <summary>
        /// Key, ValueSeparator, adapted value: key "3" and true give "3¬True".
        /// </summary>
        public static string GetPairValue(string getterKey, object value)
        {
            var adaptedValue = AdaptValue(value);
            return getterKey + ValueSeparator + adaptedValue;
        }

        /// <summary>
        /// Enums are written as their number, DateTime as its Ticks, ReferencedImage as its Id,
        /// List&lt;Guid&gt; and List&lt;int&gt; joined with ",", byte arrays as Base64 and strings
        /// through AddWildcards; int, bool and Guid use ToString, so bool gives "True" or "False".
        /// Any other type throws. The enum cast unboxes to int, so it holds for enums whose
        /// underlying type is int.
        /// </summary>
        public static string AdaptValue(object value)
        {
            // Null becomes empty text, so the reader sees an empty value rather than a missing
            // field.
            if (value == null)
                return string.Empty;

            else if (value is Enum)
                return ((int)value).ToString();

            else if (value is double)
            {
                // Current-culture ToString, then commas to dots: 8.8 in a comma culture formats as
                // "8,8" and is written "8.8", so the text does not depend on the writer's culture.
                return IsComaUsedInDoubles ? value.ToString().Replace(",", ".") : value.ToString();
            }

            else if (value is string)
                return AddWildcards(value.ToString());

            else if (value is int || value is bool || value is double || value is Guid)
                return value.ToString();

            else if (value is DateTime)
                return ((DateTime)value).Ticks.ToString();

            else if (value is ReferencedImage)
                return ((ReferencedImage)value).Id;

            else if (value is List<Guid>)
                return string.Join(IdArraySeparator, value as List<Guid>);

            else if (value is List<int>)
                return string.Join(IdArraySeparator, value as List<int>);

            else if (value is byte[])
                return EncodeTo64(value as byte[]);

            else throw new Exception("value is not in any valid format type:" + value.GetType().FullName + " value:" + value.ToString());
        }

        /// <summary>
        /// Only string values go through this; "a,b" becomes "a", the IdArraySeparator token, then
        /// "b", which ReplaceWildcards turns back into "a,b".
        /// </summary>
        public static string AddWildcards(string value)
        {
            foreach (var wildcard in Wildcards)
            {
                value = value.Replace(wildcard.Key, wildcard.Value);
            }

            return value;
        }

        /// <summary>
        /// GetData sends every field value through here, and both deserializers send the header
        /// message.
        /// </summary>
        public static string ReplaceWildcards(string value)
        {
            /*left to right, the JS wildcard before the plain one it holds, so that adjacent wildcards are not misread*/
            return WildcardsPattern.Replace(value, x => SeparatorsByWildcard[x.Value]);
        }

        /// <summary>
        /// Used by AdaptValue for byte arrays; DecodeFrom64ToByteArray reverses it.
        /// </summary>
        public static string EncodeTo64(byte[] toEncode)
        {
            return System.Convert.ToBase64String(toEncode);
        }

        /// <summary>
        /// UTF-8 bytes of the text, then Base64.
        /// </summary>
        public static string EncodeTo64(string toEncode)
        {
            byte[] toEncodeAsBytes = Encoder.GetBytes(toEncode);
            return System.Convert.ToBase64String(toEncodeAsBytes);
        }

        /// <summary>
        /// Text whose first character is "{" or whose second is "¬" is returned as is, and a header
        /// written by ToString starts "I¬"; anything else is read as Base64 of UTF-8 text. The
        /// first test short-circuits, so a lone "{" passes, but an empty string throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string DecodeFrom64(string encodedData)
        {
            if (encodedData[0] == '{' || encodedData[1] == '¬')
                return encodedData;

            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            return Encoder.GetString(encodedDataAsBytes, 0, encodedDataAsBytes.Length);
        }

        public static byte[] DecodeFrom64ToByteArray(string encodedData)
        {
            return System.Convert.FromBase64String(encodedData);
        }

        /// <summary>
        /// Layout: header, "{", secondary nodes, "·", typed main nodes, "·", image data, "}". A
        /// success with null message, 0 pages and nothing else gives "I¬True|M¬|P¬0{··}", the
        /// ending both deserializers test for an empty result.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            if (QueryResult != null)
            {
                // The trace becomes a fourth header field only when set; the readers treat a
                // four-field header as carrying a trace.
                var traceString = QueryResult.Trace == null ? string.Empty : "|T¬" + QueryResult.Trace?.ToString();
                sb.Append("I¬" + QueryResult.IsSuccess.ToString() + "|M¬" + AdaptValue(QueryResult.Message) + "|P¬" + QueryResult.AvailablePages.ToString() + traceString);
                sb.Append(QueryResultSeparator);
            }

            //add secondary nodes first
            string[] secondaryNodesArray = new string[SecondaryNodes.Count];
            // Fills the array from the end, so secondary nodes come out in reverse of enumeration
            // order: entries 5 and 7 enumerated in that order give "7]...}5]...".
            var idx = SecondaryNodes.Count;
            foreach (var subnode in SecondaryNodes)
            {
                idx--;
                secondaryNodesArray[idx] = subnode.Key.ToString() + NodeCodeSeparator + string.Join(FieldSeparator, subnode.Value);
            }
            sb.Append(string.Join(NodeSeparator, secondaryNodesArray));
            // Written even when there are no secondary nodes, so the reader's split on "·" finds
            // each section at a fixed position.
            sb.Append(MainAndSecondaryNodesSeparator);
            var entityTypesStrings = new string[MainNodes.Count];
            int typesIdx = 0;
            int entityCode;
            foreach (var entityType in MainNodes)
            {
                secondaryNodesArray = new string[entityType.Value.Count];
                idx = 0;
                foreach (var entity in entityType.Value)
                {
                    // The code written is the one AddEntity assigned, not the position here; the
                    // reader recovers it from the "0¬" field to resolve child references. Type
                    // "Ns.Person" with entity code 3 and fields "1¬Ann" and "2¬4" gives
                    // "Ns.Person~0¬3|1¬Ann|2¬4".
                    entityCode = AllEntitiesCodesById[entity.Key];
                    secondaryNodesArray[idx] = "0¬" + entityCode.ToString() + FieldSeparator + string.Join(FieldSeparator, entity.Value);
                    idx++;
                }
                // Entities of one type are joined with "}" and type sections with "]".
                entityTypesStrings[typesIdx] = entityType.Key + EntityTypesSeparator + string.Join(NodeSeparator, secondaryNodesArray);
                typesIdx++;
            }

            sb.Append(string.Join(NodeTypeSeparator, entityTypesStrings));
            sb.Append(MainAndSecondaryNodesSeparator);
            if (ReferencedImagesData.Count > 0)
            {
                sb.Append(string.Join(FieldSeparator, ReferencedImagesData.Values.Select(x => x.ToString())));
            }
            // This closing "}" ends up on the image section, which is why the readers compare that
            // section with "}" and strip "}" from image strings.
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns plain text, not Base64; DecodeFrom64 passes such text through when it starts
        /// with a header.
        /// </summary>
        public string ToStringEncoded()
        {
            return ToString();
        }

        /// <summary>
        /// After this, AddEntity and ToString would dereference the nulled maps, so the instance
        /// cannot be used to write again.
        /// </summary>
        public void Dispose()
        {
            MainNodes = null;
            SecondaryNodes = null;
        }

        /// <summary>
        /// Entities from ObjectValue and MultiResultEntities are added first and the recorded child
        /// references are resolved last, because a child has a code only once AddEntity has seen
        /// it.
        /// </summary>
        public void AddQueryResult(QueryResult queryResult)
        {
            QueryResult = queryResult;

            // ObjectValue can be one entity, one ReferencedImageData or an IList of either; other
            // values, and other list items, are not written.
            if (queryResult.ObjectValue != null)
            {
                if (queryResult.ObjectValue is Entity)
                {
                    Entity entity = (Entity)queryResult.ObjectValue;
                    AddEntity(entity, queryResult.TypeIncludeChildren(entity.TypeName));
                }
                else if (queryResult.ObjectValue is ReferencedImageData)
                {
                    AddReferencedImageData(queryResult.ObjectValue as ReferencedImageData);
                }
                //it is a list of something
                else if(queryResult.ObjectValue is System.Collections.IList)
                {
                    var objectList = (System.Collections.IList)queryResult.ObjectValue;
                    if (objectList.Count > 0)
                    {
                        // The include-children choice comes from the first element's type name and
                        // applies to every element; when the first element is not an entity it
                        // stays false.
                        var includeChildren = false;
                        var firstEntity = objectList[0] as Entity;
                        if (firstEntity != null)
                            includeChildren = queryResult.TypeIncludeChildren(firstEntity.TypeName);

                        foreach (var item in objectList)
                        {
                            if (item is Entity)
                            {
                                AddEntity((Entity)item, includeChildren);
                            }
                            else if (item is ReferencedImageData)
                                AddReferencedImageData((ReferencedImageData)item);
                        }
                    }
                }
            }

            //multi result entities
            if (QueryResult.MultiResultEntities != null && QueryResult.MultiResultEntities.Count > 0)
            {
                foreach(var currentSet in QueryResult.MultiResultEntities)
                {
                    // Each key is a type name used to choose includeChildren for that set; the
                    // foreach cast throws InvalidCastException on a non-entity element.
                    var includeChildren = queryResult.TypeIncludeChildren(currentSet.Key);

                    foreach (Entity currentEntity in currentSet.Value)
                    {
                        AddEntity(currentEntity, includeChildren);
                    }
                }
            }

            //children entities

            foreach (var childData in ChildrenDataList)
            {
                // Each child id becomes the code AddEntity gave it; an id never added throws
                // KeyNotFoundException. Ids with codes 4 and 7 under metadata 12 append "12¬4,7"
                // to the parent's fields.
                var ids = new List<int>();

                foreach (var childId in childData.Ids)
                {
                    ids.Add(AllEntitiesCodesById[childId]);
                }

                var childrenData = GetPairValue(childData.MetadataId.ToString(), ids);
                MainNodes[childData.ParentType][childData.ParentId].Add(childrenData);
            }
        }

        /// <summary>
        /// After the header, T chooses the path: ReferencedImageData and its list read only the
        /// image section; otherwise each entity type section is built, and its list goes into Value
        /// when it is or matches T and into MultiResultEntities when not.
        /// </summary>
        public QueryResult<T> DeserializeQueryResult<T>(string input, Log.OperationInfo trace = null) where T : class, new()
        {
            try
            {
                // For a registered list type the shortcut returns an empty list from its
                // ListConstructor instead of null.
                if (input == DefaultQueryResultSuccess)
                {
                    var type = typeof(T);
                    return new QueryResult<T> { IsSuccess = true, Message = string.Empty, Value = MetadataHandler.ModelsByListType.ContainsKey(type) ? ((T)MetadataHandler.ModelsByListType[type].ListConstructor()) : default(T) };
                }

                var qr = new QueryResult<T>();
                var genericType = typeof(T);

                // Splitting on "{" gives header then body; string values were wildcard-escaped, so
                // they cannot add splits.
                var inputString = DecodeFrom64(input);
                var mainNodes = inputString.Split(QueryResultSeparator);
                int idx = 0;
                var header = mainNodes[0].Split(FieldSeparator);

                // Header fields are "I¬...", "M¬...", "P¬..." and an optional "T¬...", each value
                // taken after "¬"; pages are read with three or more fields, the trace only with
                // exactly four.
                qr.IsSuccess = header[0] == "I¬True";
                qr.Message = ReplaceWildcards(header[1].Split(ValueSeparator)[1]);
                if (header.Length > 2) qr.AvailablePages = int.Parse(header[2].Split(ValueSeparator)[1]);
                if (header.Length == 4)
                {
                    var traceObject = header[3].Split(ValueSeparator);
                    qr.Trace = Common.Lib.Infrastructure.Log.OperationInfo.FromString(traceObject[1]);
                }

                // Sections: [0] secondary nodes, [1] entity types, [2] image data followed by the
                // closing "}".
                var nodesData = mainNodes[1].Split(MainAndSecondaryNodesSeparator);

                //referenced image
                if (typeof(T) == typeof(ReferencedImageData))
                {
                    // A section of just "}" means no image data; otherwise only the first entry is
                    // used, with "}" removed.
                    if (nodesData[2] != "}")
                    {
                        var imagesData = nodesData[2].Split(FieldSeparator);
                        qr.Value = ReferencedImageData.FromString(imagesData[0].Replace("}", string.Empty)) as T;

                    }
                    else qr.Value = null;
                    return qr;
                }
                else if (typeof(T) == typeof(List<ReferencedImageData>))
                {
                    if (nodesData[2] != "}")
                    {
                        // Each "|"-separated entry becomes one ReferencedImageData.
                        var imagesData = nodesData[2].Split(FieldSeparator);
                        var ret = new List<ReferencedImageData>();
                        foreach (var currRef in imagesData)
                        {
                            ret.Add(ReferencedImageData.FromString(currRef.Replace("}", string.Empty)));
                        }
                        qr.Value = ret as T;

                    }
                    else qr.Value = null;
                    return qr;
                }

                var secondaryNodesCodes = nodesData[0].Split(NodeSeparator);
                SecondaryNodesStrings = new Dictionary<string, string>();
                // Each piece is "code]fields"; an empty section splits into one empty string, so
                // the loop stops at the first empty piece.
                for (int i = 0; i < secondaryNodesCodes.Length; i++)
                {
                    if (string.IsNullOrEmpty(secondaryNodesCodes[i]))
                    {
                        break;
                    }
                    var idAndValue = secondaryNodesCodes[i].Split(NodeCodeSeparator);
                    SecondaryNodesStrings.Add(idAndValue[0], idAndValue[1]);
                }

                /*empty result*/
                if (inputString.EndsWith("{··}"))
                {
                    // An empty result gives an empty instance when T is a collection and default
                    // otherwise.
                    qr.Value = new T() is System.Collections.IEnumerable ? new T() : default(T);
                    return qr;
                }

                var entityTypes = nodesData[1].Split(NodeTypeSeparator);
                var lists = new Dictionary<string, System.Collections.IList>();
                for (int i = 0; i < entityTypes.Length; i++)
                {
                    // Each section is "TypeName~entity}entity..."; a type name not registered in
                    // MetadataHandler.ModelsByTypeName makes the lookup throw.
                    var idValue = entityTypes[i].Split(EntityTypesSeparator);

                    var typeName = idValue[0];
                    var mainNodesData = idValue[1].Split(NodeSeparator);

                    var list = MetadataHandler.ModelsByTypeName[typeName].ListConstructor();
                    var entityConstructor = MetadataHandler.ModelsByTypeName[typeName].Constructor;
                    lists.Add(typeName, list);
                    if (trace != null) trace.AddStep("deserialize entities of type " + typeName, false, null, true);
                    var start = DateTime.Now;
                    
                    // Empty pieces are skipped; each entity is built by the registered constructor
                    // and handed its fields by metadata id.
                    for (int j = 0; j < mainNodesData.Length; j++)
                    {
                        if (!string.IsNullOrEmpty(mainNodesData[j]))
                        {
                            var code = 0;
                            var currEntityData = GetData(mainNodesData[j], ref code);

                            var entity = entityConstructor();
                            entity.Deserialize(this, currEntityData);
                            // Indexing by code and id here lets the actions queued through the
                            // Register methods find the entity; a code or id seen twice makes Add
                            // throw.
                            AllEntitiesByCode.Add(code, entity);
                            AllEntitiesCodesById.Add(entity.Id, code);
                            list.Add(entity);
                            idx++;
                        }
                    }

                    //one of the expected type result(if multiple return T[] laterwards)
                    if (list is T)
                    {
                        // T is this list type: the first such list becomes Value and a later one
                        // is added into it as an item.
                        if (qr.Value == null) qr.Value = list as T;
                        else (qr.Value as System.Collections.IList).Add(list as T);
                        if (qr.MultiResultEntities != null) qr.MultiResultEntities.Add(typeName, list);
                    }
                    //one of the expected types -> class match, parent match
                    else if (genericType.FullName == typeName || MetadataHandler.ModelsByTypeName[typeName].IsChildOf(genericType))
                    {
                        // T is this type or a parent of it, so Value is one entity: none gives
                        // null, and with several the first is taken and removed from the list.
                        if (list.Count == 0) qr.Value = null;
                        else if (list.Count == 1) qr.Value = list[0] as T;
                        else
                        {
                            var value = list[0];
                            qr.Value = value as T;
                            list.Remove(value);
                        }
                    }
                    //one of the expected type -> collection match
                    else if (MetadataHandler.ModelsByTypeName[typeName].IsCollectionTypeOf(genericType))
                    {
                        // T is a collection of this type: Value is created once and the entities
                        // of every matching type are appended to it.
                        if (qr.Value == null) qr.Value = new T();
                        {
                            var currentValue = (qr.Value as System.Collections.IList);
                            foreach (var item in list)
                            {
                                currentValue.Add(item);
                            }
                        }
                        if (qr.MultiResultEntities != null) qr.MultiResultEntities.Add(typeName, list);
                    }
                    else //multi results
                    {                        
                        // Types unrelated to T are kept by name in MultiResultEntities.
                        if (qr.MultiResultEntities == null)
                            qr.MultiResultEntities = new Dictionary<string, System.Collections.IList>();

                        qr.MultiResultEntities.Add(typeName, list);
                    }

                    if (trace != null)
                    {
                        // idx is not reset per type, so the count and rate logged are running
                        // totals over all types read so far, divided by this type's time.
                        var ms = (DateTime.Now - start).TotalMilliseconds;
                        var efficiency = Math.Round(idx / ms, 3);
                        trace.AddStep(string.Format("deserialized {0} total time:{1}ms results: {2} avg: {3}e/ms", typeName, ms, idx, efficiency), false, null, true);
                    }
                }

                foreach (var action in ChildrenAssignActions)
                    action();

                qr.Trace = trace;
                return qr;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same header and body parsing as the generic form, but every entity type list goes into
        /// MultiResultEntities under its type name and no Value is set.
        /// </summary>
        public QueryResult DeserializeQueryResult(string input)
        {
            if (input == DefaultQueryResultSuccess)
                return new QueryResult { IsSuccess = true, Message = string.Empty, ResultNum = 1 };

            var queryResult = new QueryResult();
            var inputString = DecodeFrom64(input);

            var mainNodes = inputString.Split(QueryResultSeparator);
            var header = mainNodes[0].Split(FieldSeparator);

            int idx = 0;
            var headerMessage = header[1].Split(ValueSeparator);

            queryResult.IsSuccess = header[0] == "I¬True";
            queryResult.Message = ReplaceWildcards(headerMessage[1]);
            // Pages default to 0 when the header has only two fields.
            queryResult.AvailablePages = header.Length > 2 ? int.Parse(header[2].Split(ValueSeparator)[1]) : 0;
            if (header.Length == 4)
            {
                var headerTrace = header[3].Split(ValueSeparator);
                queryResult.Trace = Common.Lib.Infrastructure.Log.OperationInfo.FromString(headerTrace[1]);
            }

            // Checked before the body is split, so an empty result returns with only header data.
            if (inputString.EndsWith("{··}")) return queryResult;

            var nodesData = mainNodes[1].Split(MainAndSecondaryNodesSeparator);

            var secondaryNodesCodes = nodesData[0].Split(NodeSeparator);
            SecondaryNodesStrings = new Dictionary<string, string>();
            for (int i = 0; i < secondaryNodesCodes.Length; i++)
            {
                if (string.IsNullOrEmpty(secondaryNodesCodes[i]))
                {
                    break;
                }
                var idAndValue = secondaryNodesCodes[i].Split(NodeCodeSeparator);

                SecondaryNodesStrings.Add(idAndValue[0], idAndValue[1]);
            }


            var entityTypes = nodesData[1].Split(NodeTypeSeparator);
            var lists = new Dictionary<string, System.Collections.IList>();
            for (int i = 0; i < entityTypes.Length; i++)
            {
                var idValue = entityTypes[i].Split(EntityTypesSeparator);

                var typeName = idValue[0];
                var mainNodesData = idValue[1].Split(NodeSeparator);

                var list = MetadataHandler.ModelsByTypeName[typeName].ListConstructor();
                var entityConstructor = MetadataHandler.ModelsByTypeName[typeName].Constructor;
                lists.Add(typeName, list);
                for (int j = 0; j < mainNodesData.Length; j++)
                {

                    if (!string.IsNullOrEmpty(mainNodesData[j]))
                    {
                        var code = 0;
                        var currEntityData = GetData(mainNodesData[j], ref code);

                        var entity = entityConstructor();
                        entity.Deserialize(this, currEntityData);
                        AllEntitiesByCode.Add(code, entity);
                        AllEntitiesCodesById.Add(entity.Id, code);
                        list.Add(entity);
                        idx++;
                    }
                }

                queryResult.MultiResultEntities.Add(typeName, list);
            }

            foreach (var action in ChildrenAssignActions)
                action();

            return queryResult;
        }

        /// <summary>
        /// Fields are "key¬value" split on "|"; key "0" carries the entity code, returned through
        /// entityCode, and other keys are metadata ids with unescaped values. "0¬3|1¬Ann|2¬4" sets
        /// entityCode to 3 and returns {1:"Ann", 2:"4"}; without a "0" field entityCode keeps its
        /// input, and a repeated metadata id throws.
        /// </summary>
        public Dictionary<int, string> GetData(string entityString, ref int entityCode)
        {
            var data = new Dictionary<int, string>();

            var dataAsArray = entityString.Split(FieldSeparator);
            for (int i = 0; i < dataAsArray.Length; i++)
            {
                var parts = dataAsArray[i].Split(ValueSeparator);
                if (parts[0] == "0") entityCode = int.Parse(parts[1]);
                else data.Add(int.Parse(parts[0]), ReplaceWildcards(parts[1]));
            }

            return data;
        }

        /// <summary>
        /// Empty pieces are skipped, so "" gives an empty list.
        /// </summary>
        public List<Guid> GetIds(string value)
        {
            var valueStrings = value.Split(IdArraySeparator);
            var ids = new List<Guid>();
            foreach (var v in valueStrings)
            {
                if (!string.IsNullOrEmpty(v))
                    ids.Add(new Guid(v));
            }

            return ids;
        }

        /// <summary>
        /// Maps ","-joined secondary node codes to their raw row texts in input order; a code not
        /// in SecondaryNodesStrings throws.
        /// </summary>
        public string[] GetRows(string subnodes)
        {
            var subnodeCodes = subnodes.Split(IdArraySeparator);
            var rows = new string[subnodeCodes.Length];

            for (int i = subnodeCodes.Length - 1; i > -1; i--)
            {
                rows[i] = SecondaryNodesStrings[subnodeCodes[i]];
            }
            return rows;
        }

        /// <summary>
        /// Parses one secondary node's fields; any "0" field code is discarded.
        /// </summary>
        public Dictionary<int, string> GetRowData(string rowId)
        {
            var dummi = 0;
            return GetData(GetRow(rowId), ref dummi);
        }

        public string GetRow(string subnode)
        {
            return SecondaryNodesStrings[subnode];
        }

        /// <summary>
        /// depende da configuración do sistema operativo convirte pontos en comas/comas en pontos.
        /// </summary>
        /// <param name="value">double value serialized</param>
        /// <returns></returns>
        public double ParseDouble(string value)
        {
            // Turns the "." written by AdaptValue into the current culture's separator before
            // double.Parse, which uses that culture: "8.8" becomes "8,8" in a comma culture; a
            // value with no separator is left unchanged.
            if (IsComaUsedInDoubles && value.Contains("."))
                value = value.Replace('.', ',');
            else if (!IsComaUsedInDoubles && value.Contains(","))
                value = value.Replace(',', '.');
            return double.Parse(value);
        }

        /// <summary>
        /// Queues the assignment instead of running it: data holds ","-joined codes such as "4,7",
        /// looked up in AllEntitiesByCode after every type is read. An entity not of type T becomes
        /// null through the as cast, and empty data passes an empty list.
        /// </summary>
        public void RegisterAddChildren<T>(string data, Action<List<T>> action) where T : Entity
        {
            Action assignAction = () =>
            {
                var codes = GetCodes(data);
                var childrenList = new List<T>();
                foreach (var code in codes)
                    childrenList.Add(AllEntitiesByCode[code] as T);

                action(childrenList);
            };
            ChildrenAssignActions.Add(assignAction);
        }

        /// <summary>
        /// The child is looked up by code when the queued action runs; a code never read throws
        /// KeyNotFoundException.
        /// </summary>
        public void RegisterAddOneChildren<T>(int code, Action<T> action) where T : Entity
        {
            Action assignAction = () =>
            {
                {
                    var child = AllEntitiesByCode[code] as T;
                    action(child);
                }
            };
            ChildrenAssignActions.Add(assignAction);
        }

        /// <summary>
        /// Looks the child up by entity id instead; when no entity with that id was read, the
        /// callback is not called.
        /// </summary>
        public void RegisterTryAddOneChildren<T>(Guid id, Action<T> action) where T : Entity
        {
            Action assignAction = () =>
            {
                if (AllEntitiesCodesById.ContainsKey(id))
                {
                    var code = AllEntitiesCodesById[id];
                    var child = AllEntitiesByCode[code] as T;
                    action(child);
                }
            };
            ChildrenAssignActions.Add(assignAction);
        }

        /// <summary>
        /// "" gives an empty list and "4,7" gives [4, 7]; a non-numeric piece makes int.Parse
        /// throw.
        /// </summary>
        public List<int> GetCodes(string data)
        {
            var codesList = new List<int>();
            if (data.Length > 0)
            {
                var codesAsString = data.Split(IdArraySeparator);
                foreach (var code in codesAsString)
                    codesList.Add(int.Parse(code));
            }
            return codesList;
        }
    }
}
