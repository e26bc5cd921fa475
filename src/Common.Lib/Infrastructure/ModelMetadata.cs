/*
 * Describes one registered model: its type, factories for an instance and for an empty typed list,
 * and checks of how a requested type relates to the model.
 */
using Common.Lib.Core;
using System;
using System.Collections;

namespace Common.Lib.Infrastructure
{
    public class ModelMetadata
    {
        public required Type ModelType { get; set; }
        public required Func<Entity> Constructor { get; set; }
        public required Func<IList> ListConstructor { get; set; }

        public bool IsChildOf(Type type)
        {
            return ModelType.IsSubclassOf(type);
        }

        /*type is a list whose items the model fits*/
        public bool IsCollectionTypeOf(Type type)
        {
            // For a Person model, List<Entity> passes because Entity accepts Person, List<Tag>
            // fails, and any non-generic list fails.
            return type.IsGenericType && typeof(IList).IsAssignableFrom(type) && type.GetGenericArguments()[0].IsAssignableFrom(ModelType);
        }
    }
}
