/*
 * Keeps process-wide tables of registered entity models, looked up by the type's full name or by
 * List<T>. Register<T> fills both tables with the same ModelMetadata.
 */
using Common.Lib.Core;
using System;
using System.Collections.Generic;

namespace Common.Lib.Infrastructure
{
    public static class MetadataHandler
    {
        public static Dictionary<string, ModelMetadata> ModelsByTypeName { get; } = new Dictionary<string, ModelMetadata>();
        public static Dictionary<Type, ModelMetadata> ModelsByListType { get; } = new Dictionary<Type, ModelMetadata>();

        public static void Register<T>() where T : Entity, new()
        {
            var metadata = new ModelMetadata
            {
                ModelType = typeof(T),
                Constructor = () => new T(),
                ListConstructor = () => new List<T>()
            };
            // Indexer assignment, so registering a type again replaces its entry instead of
            // throwing.
            ModelsByTypeName[typeof(T).FullName!] = metadata;
            ModelsByListType[typeof(List<T>)] = metadata;
        }
    }
}
