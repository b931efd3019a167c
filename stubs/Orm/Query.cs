// Stand-in for the ORM's query builder (QuaraNo.Orm): a SELECT on a table with joins, ANDed conditions,
// grouping and order, turned into SQL with its values as parameters.
using System.Text;
using QuaraNo.Orm.Entities;
using QuaraNo.Orm.Operator;

namespace QuaraNo.Orm;

public enum JoinType
{
    Inner,
    Left,
    LeftJoin = Left
}

public enum OrderByDirection
{
    Asc,
    Desc
}

public class Query
{
    private readonly List<(TableDefinition Table, EntityRelation Relation, JoinType Type)> joins = new();
    private readonly List<Condition> conditions = new();
    private readonly List<(EntityField Field, OrderByDirection Direction)> orders = new();
    private readonly List<EntityField> groups = new();

    internal TableDefinition Table { get; private set; }

    internal List<EntityField> Fields { get; } = new();

    public Query SetTable(TableDefinition table)
    {
        Table = table;
        return this;
    }

    /// <summary>
    /// Joins the side of the relation whose table is not yet in the query.
    /// </summary>
    public Query AddJoin(EntityRelation relation, JoinType type = JoinType.Inner)
    {
        var inQuery = joins.Select(j => j.Table).Append(Table);
        var table = inQuery.Contains(relation.Right.Table) ? relation.Left.Table : relation.Right.Table;
        joins.Add((table, relation, type));
        return this;
    }

    public Query AddCondition(Condition condition)
    {
        conditions.Add(condition);
        return this;
    }

    public Query AddOrder(EntityField field, OrderByDirection direction = OrderByDirection.Asc)
    {
        orders.Add((field, direction));
        return this;
    }

    public Query AddGroup(TableDefinition table)
    {
        groups.AddRange(table);
        return this;
    }

    public Query AddField(TableDefinition table)
    {
        Fields.AddRange(table);
        return this;
    }

    public Query AddGroupingAndFields<T>(EntityProjectorMapping<T> projector) where T : new()
    {
        Fields.AddRange(projector.Projection.Fields);
        return this;
    }

    internal string ToSql(IEnumerable<EntityField> fields, Func<object, string> bind)
    {
        var sql = new StringBuilder($"SELECT {string.Join(", ", fields.Select(f => f.Sql))} FROM \"{Table.Name}\"");
        foreach (var join in joins)
            sql.Append($" {(join.Type == JoinType.Left ? "LEFT" : "INNER")} JOIN \"{join.Table.Name}\" ON {join.Relation.Left.Sql} = {join.Relation.Right.Sql}");
        if (conditions.Count > 0)
            sql.Append(" WHERE ").Append(string.Join(" AND ", conditions.Select(c => c.ToSql(bind))));
        if (groups.Count > 0)
            sql.Append(" GROUP BY ").Append(string.Join(", ", groups.Select(f => f.Sql)));
        if (orders.Count > 0)
            sql.Append(" ORDER BY ").Append(string.Join(", ", orders.Select(o => $"{o.Field.Sql} {(o.Direction == OrderByDirection.Desc ? "DESC" : "ASC")}")));
        return sql.ToString();
    }
}
