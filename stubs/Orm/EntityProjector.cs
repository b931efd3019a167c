// Stand-in for the ORM's projections (QuaraNo.Orm.Entities.EntityProjector): fills models from the columns
// their field-reference attributes name, one model per key, lists from the same joined rows.
using System.Collections;
using System.Reflection;

namespace QuaraNo.Orm.Entities;

public class EntityProjectorMapping<T> where T : new()
{
    internal EntityProjectorMapping(Projection projection) => Projection = projection;

    internal Projection Projection { get; }

    /// <summary>
    /// Runs the query selecting the projected fields and returns one model per key, in row order.
    /// </summary>
    public List<T> Merge(EntityHelper helper, Query query)
    {
        var result = new List<T>();
        var seen = new Dictionary<(Projection, object, object), object>();
        foreach (var row in helper.Read(query, Projection.Fields))
            Projection.Add(row, 0, null, result, seen);
        return result;
    }
}

public class EntityProjector<T> : EntityProjectorMapping<T> where T : new()
{
    private EntityProjector(Projection projection) : base(projection) { }

    /// <summary>
    /// Reads T's properties that carry a field-reference attribute, and the lists marked [EntityProjector].
    /// </summary>
    public static EntityProjector<T> CreateFromModel() => new(Projection.FromModel(typeof(T)));
}

/// <summary>
/// The columns of one model type and of the model lists it holds; the rows' values follow that order.
/// </summary>
internal class Projection
{
    private Type type;
    private readonly List<(PropertyInfo Property, EntityField Field)> values = new();
    private readonly List<(PropertyInfo Property, Projection Item)> lists = new();
    private int key = -1;

    internal List<EntityField> Fields { get; private set; }

    internal static Projection FromModel(Type type)
    {
        var projection = new Projection { type = type };
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var projector = property.GetCustomAttribute<EntityProjectorAttribute>();
            if (projector?.Ignore == true)
                continue;

            var field = property.GetCustomAttributes<EntityFieldReferenceAttribute>().FirstOrDefault()?.Field?.Field;
            if (field is not null)
            {
                if (projector?.Key == true)
                    projection.key = projection.values.Count;
                projection.values.Add((property, field));
            }
            else if (projector != null && property.PropertyType.IsGenericType && property.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
            {
                projection.lists.Add((property, FromModel(property.PropertyType.GetGenericArguments()[0])));
            }
        }
        projection.Fields = projection.values.Select(v => v.Field).Concat(projection.lists.SelectMany(l => l.Item.Fields)).ToList();
        return projection;
    }

    /// <summary>
    /// Adds the model of this row to target unless its key was seen under the same parent; a null key adds none.
    /// </summary>
    internal void Add(object[] row, int offset, object parent, IList target, Dictionary<(Projection, object, object), object> seen)
    {
        var keyValue = key >= 0 ? row[offset + key] : null;
        if (key >= 0 && keyValue == null)
            return;

        if (keyValue == null || !seen.TryGetValue((this, parent, keyValue), out var model))
        {
            model = Activator.CreateInstance(type);
            for (var i = 0; i < values.Count; i++)
                values[i].Property.SetValue(model, DbValue.Convert(row[offset + i], values[i].Property.PropertyType));
            target.Add(model);
            if (keyValue != null)
                seen[(this, parent, keyValue)] = model;
        }

        offset += values.Count;
        foreach (var (property, item) in lists)
        {
            var list = (IList)property.GetValue(model);
            if (list == null && item.HasKey(row, offset))
                property.SetValue(model, list = (IList)Activator.CreateInstance(property.PropertyType));
            if (list != null)
                item.Add(row, offset, model, list, seen);
            offset += item.Fields.Count;
        }
    }

    private bool HasKey(object[] row, int offset) => key < 0 || row[offset + key] != null;
}
