// Stand-in for the ORM's condition operators (QuaraNo.Orm.Operator): a WHERE clause whose values are bound as parameters.
namespace QuaraNo.Orm.Operator;

public class Condition
{
    private readonly Func<Func<object, string>, string> render;

    internal Condition(Func<Func<object, string>, string> render) => this.render = render;

    /// <summary>
    /// The SQL of the condition; bind adds a value as a parameter and returns its name.
    /// </summary>
    internal string ToSql(Func<object, string> bind) => render(bind);

    public static Condition operator &(Condition a, Condition b) => new(bind => $"({a.ToSql(bind)} AND {b.ToSql(bind)})");

    public static Condition operator |(Condition a, Condition b) => new(bind => $"({a.ToSql(bind)} OR {b.ToSql(bind)})");
}
