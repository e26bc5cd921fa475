using Common.Lib.Serialization;
using System;
using System.Collections.Generic;

namespace Common.Lib.Core
{
    /*base of the caller's models: metadataId 0 is the entity code and 1 its Id, models use 2 and up*/
    public class Entity
    {
        /// <summary>
        /// A new entity gets a fresh Guid; Deserialize then overwrites it from key 1.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        public string TypeName
        {
            get
            {
                // This is the same full name MetadataHandler registers, so moving a model to
                // another namespace changes the name written into the text.
                return GetType().FullName!;
            }
        }

        public virtual void Serialize(IQueryResultSerializer serializer, bool includeChildren)
        {
            serializer.AddEntityProperty(TypeName, Id, 1, Id);
        }

        public virtual void Deserialize(IQueryResultSerializer serializer, Dictionary<int, string> data)
        {
            Id = new Guid(data[1]);
        }
    }
}
