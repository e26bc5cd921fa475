/*
 * Declares the calls that models make while being written and read. On writing, an entity adds its
 * own properties by metadataId, adds related entities whole, then adds links to them. On reading,
 * it gets a metadataId-to-text map and registers callbacks that receive the linked entities:
 * RegisterAddChildren takes the raw id-list text, RegisterAddOneChildren an entity code, and
 * RegisterTryAddOneChildren a Guid.
 */
using Common.Lib.Core;
using System;
using System.Collections.Generic;

namespace Common.Lib.Serialization
{
    /*what an entity's Serialize and Deserialize call*/
    public interface IQueryResultSerializer
    {
        void AddEntity(Entity entity, bool includeChildren);
        void AddEntityProperty(string parentType, Guid parentId, int metadataId, object value);
        void AddChildrenEntityProperty(string parentType, Guid parentId, int metadataId, string propertyTypeName, List<Guid> ids);
        void AddChildrenEntityProperty(string parentType, Guid parentId, int metadataId, string propertyTypeName, Guid id);
        void AddEntityChanges(Core.Tracking.EntityChanges entityChanges, Guid mainEntityId);
        Dictionary<int, string> GetData(string entityString, ref int entityCode);
        List<Guid> GetIds(string value);
        string[] GetRows(string subnodes);
        Dictionary<int, string> GetRowData(string rowId);
        string GetRow(string subnode);
        double ParseDouble(string value);
        void RegisterAddChildren<T>(string data, Action<List<T>> action) where T : Entity;
        void RegisterAddOneChildren<T>(int code, Action<T> action) where T : Entity;
        void RegisterTryAddOneChildren<T>(Guid id, Action<T> action) where T : Entity;
        List<int> GetCodes(string data);
    }
}
