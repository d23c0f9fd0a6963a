/*
 * An owner-tagged property name and value pair; PropertyValueList adds no members to its base
 * list.
 */
using System.Collections.Generic;

namespace Calabash.Platform.Model
{
    public class PropertyValue
    {
        public PropertyOwner Owner { get; set; }

        public string Property { get; set; }

        public string Value { get; set; }
    }

    public class PropertyValueList : List<PropertyValue>
    {
    }
}
