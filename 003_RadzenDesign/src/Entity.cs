/*
 * Data classes describe an entity by its properties, relations and an attached Service. The
 * Service's Read, Get, Create, Update, Delete and Cancel slots each hold an EntityMethod, which
 * names a member and lists typed parameters. The classes carry data only, and any of the six
 * method slots may be left null.
 */
using System.Collections.Generic;

namespace Radzen.Design
{
    public class EntityMethod
    {
        public string Name { get; set; }

        public string Member { get; set; }

        /// <summary>
        /// Parameters is an IList, so callers can add to it after it is set, and it starts as null.
        /// </summary>
        public IList<EntityMethodParameter> Parameters { get; set; }
    }

    public class EntityMethodParameter
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }

    public class Service
    {
        public string Type { get; set; }

        public EntityMethod Read { get; set; }

        public EntityMethod Get { get; set; }

        public EntityMethod Create { get; set; }

        public EntityMethod Update { get; set; }

        public EntityMethod Delete { get; set; }

        public EntityMethod Cancel { get; set; }

        public ServiceType ServiceType { get; set; }
    }

    public class Entity
    {
        public string Name { get; set; }

        public string Page { get; set; }

        public string EntitySetName { get; set; }

        /// <summary>
        /// Properties is exposed as IReadOnlyList, which gives indexed access but no way to add
        /// items through this property.
        /// </summary>
        public IReadOnlyList<EntityProperty> Properties { get; set; }

        public Service Service { get; set; }

        public string Type { get; set; }

        public IEnumerable<Relation> Relations { get; set; }

        public bool HasParameters { get; set; }

        /// <summary>
        /// Details is a plain string sequence that is null until assigned.
        /// </summary>
        public IEnumerable<string> Details { get; set; }
    }

    public class EntityProperty
    {
        public bool Key { get; set; }
        public string Type { get; set; }
        public string StoreType { get; set; }
        public string Name { get; set; }
        public bool DatabaseGenerated { get; set; }
        public bool Required { get; set; }
        public string EntitySetName { get; set; }
        public string RelatedDisplayProperty { get; set; }
       
        public bool Editable { get; set; }
    }
}
