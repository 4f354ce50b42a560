/*
 * Marks DateTime properties with a DateTimeKind and, through Apply, stamps that kind onto an
 * entity's DateTime and DateTime? property values by reflection, falling back to an optional
 * default kind for unmarked properties.
 */
using System;
using System.Linq;

namespace BRAREREN.MatchPoint.Governance.Core.Database
{
    [AttributeUsage(AttributeTargets.Property)]
    public class DateTimeKindAttribute : Attribute
    {
        public readonly DateTimeKind Kind;

        public DateTimeKindAttribute(DateTimeKind kind)
        {
            Kind = kind;
        }

        /// <summary>
        /// SpecifyKind keeps the same ticks, so a value read as Unspecified and marked Utc keeps
        /// its clock time and only gains Kind Utc; with no attribute and no default the property is
        /// skipped, and a null DateTime? stays null.
        /// </summary>
        public static void Apply(object entity, DateTimeKind? defaultKind = null)
        {
            if (entity is null)
            {
                return;
            }
            
            var dateTimeProperties =
                from prop in entity.GetType().GetProperties()
                where prop.PropertyType == typeof(DateTime) || prop.PropertyType == typeof(DateTime?)
                select prop;

            foreach (var prop in dateTimeProperties)
            {
                var kind = defaultKind;

                var ta = (DateTimeKindAttribute)Attribute.GetCustomAttribute(prop, typeof(DateTimeKindAttribute));
                if (ta != null)
                {
                    kind = ta.Kind;
                }

                if (kind.HasValue)
                {
                    var datetime = prop.PropertyType == typeof(DateTime?) ? (DateTime?)prop.GetValue(entity) : (DateTime)prop.GetValue(entity);
                    if (datetime.HasValue)
                    {
                        prop.SetValue(entity, DateTime.SpecifyKind(datetime.Value, kind.Value));
                    }
                }
            }
        }
    }
}
