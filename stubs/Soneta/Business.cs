// A stand-in for the host framework's Soneta.Business: the session, the context, tables, views,
// conditions, verifiers, features and the attributes that an add-in's action is marked with.
using System.Collections;
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using Soneta.Core;
using Soneta.Kasa;
using Soneta.Ksiega;
using Soneta.Types;

namespace Soneta.Business
{
    internal static class Startup
    {
        // The host's runtime has the Windows code pages, such as 1250.
        [ModuleInitializer]
        internal static void Init() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public class Login
    {
    }

    public interface ISessionable
    {
        Session Session { get; }
    }

    /// <summary>
    /// Holds the modules and their tables in memory.
    /// </summary>
    public class Session : ISessionable
    {
        public Session(Login login)
        {
            Login = login;
            Ksiega = new KsiegaModule(this);
        }

        public Login Login { get; }
        public List<Verifier> Verifiers { get; } = new List<Verifier>();
        Session ISessionable.Session => this;
        internal CoreModule Core { get; } = new CoreModule();
        internal KasaModule Kasa { get; } = new KasaModule();
        internal KsiegaModule Ksiega { get; }

        public Transaction Logout(bool editMode) => new Transaction();

        public void Save()
        {
        }

        /// <summary>
        /// The host's check after a field of an object changes: the descriptions of the errors.
        /// </summary>
        public List<string> Verify(object data, string property) =>
            Verifiers.Where(v => v.IsError(data, property)).Select(v => v.Description).ToList();
    }

    public class Transaction : IDisposable
    {
        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Context
    {
        private readonly Dictionary<Type, object> objects = new Dictionary<Type, object>();

        public Context(Session session)
        {
            Session = session;
        }

        public Session Session { get; }
        public void Set(object value) => objects[value.GetType()] = value;
        public object this[Type type, bool required] => objects.GetValueOrDefault(type);
    }

    public class ContextBase : ISessionable
    {
        public ContextBase(Context context)
        {
            Context = context;
        }

        public Context Context { get; }
        public Session Session => Context.Session;

        // The host refreshes its form here; the stand-in has no form.
        protected void OnChanged()
        {
        }
    }

    public class Log
    {
        public Log(string name)
        {
        }

        public void WriteLine(string text) => Console.WriteLine(text);
    }

    public class BusException : Exception
    {
        public BusException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Rows in the order added.
    /// </summary>
    public class Table<T> : IEnumerable<T>
    {
        private readonly List<T> rows;

        public Table(params T[] rows)
        {
            this.rows = new List<T>(rows);
        }

        public virtual void Add(T row) => rows.Add(row);
        public T GetNext() => rows.FirstOrDefault();
        public View CreateView() => new View(rows);
        public IEnumerator<T> GetEnumerator() => rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SubTable : Table<object>
    {
    }

    public sealed class Key<TKey, TRow>(Func<TKey, TRow> find)
    {
        public TRow this[TKey key] => find(key);
    }

    public class View : ICollection
    {
        private readonly IEnumerable rows;

        internal View(IEnumerable rows)
        {
            this.rows = rows;
        }

        public RowCondition Condition { get; set; } = new RowCondition(row => true);
        private object[] Rows => rows.Cast<object>().Where(Condition.Accepts).ToArray();
        public int Count => Rows.Length;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        public void CopyTo(Array array, int index) => Rows.CopyTo(array, index);
        public IEnumerator GetEnumerator() => Rows.GetEnumerator();
    }

    public class RowCondition
    {
        internal readonly Func<object, bool> Accepts;

        internal RowCondition(Func<object, bool> accepts)
        {
            Accepts = accepts;
        }

        public static RowCondition operator &(RowCondition a, RowCondition b) =>
            new RowCondition(row => a.Accepts(row) && b.Accepts(row));

        /// <summary>
        /// A System.Data expression over the row's public properties, such as "Symbol LIKE '20%'".
        /// </summary>
        public static RowCondition Compile(string text) => new RowCondition(row =>
        {
            var table = new DataTable();
            var values = new List<object>();
            foreach (var p in row.GetType().GetProperties())
            {
                var plain = p.PropertyType.IsPrimitive || p.PropertyType == typeof(string) || p.PropertyType == typeof(decimal);
                table.Columns.Add(p.Name, plain ? p.PropertyType : typeof(string));
                values.Add((plain ? p.GetValue(row) : p.GetValue(row)?.ToString()) ?? DBNull.Value);
            }
            table.Rows.Add(values.ToArray());
            return table.Select(text).Length > 0;
        });
    }

    /// <summary>
    /// A condition on the row's property of the given name.
    /// </summary>
    public class FieldCondition : RowCondition
    {
        internal FieldCondition(string field, Func<object, bool> test)
            : base(row => test(row.GetType().GetProperty(field).GetValue(row)))
        {
        }

        public class Contain(string field, FromTo range) : FieldCondition(field, value => range.Contains((Date)value));
        public class NotEqual(string field, object other) : FieldCondition(field, value => !Equals(value, other));
        public class In(string field, params object[] values) : FieldCondition(field, value => values.Contains(value));
    }

    public enum VerifierType
    {
        Error
    }

    public enum VerifierAction
    {
        Change
    }

    public abstract class Verifier
    {
        public abstract string Description { get; }
        public abstract VerifierType Type { get; }
        public abstract object Source { get; }
        protected abstract bool IsAccept(object data, string property, VerifierAction action);
        protected abstract bool IsValid();

        internal bool IsError(object data, string property) =>
            Type == VerifierType.Error && IsAccept(data, property, VerifierAction.Change) && !IsValid();
    }

    public interface IRow
    {
        Features Features { get; }
    }

    public class Features
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public List<FeatureDefinition> Definitions { get; } = new List<FeatureDefinition>();
        public bool Exists(int i) => values.ContainsKey(i);

        public object this[int i]
        {
            // An unset reference feature has no row.
            get => values.GetValueOrDefault(i, Definitions[i].TypeNumber == FeatureTypeNumber.Kontrahent ? null : string.Empty);
            set => values[i] = value;
        }
    }

    public class FeatureDefinition
    {
        public string Name { get; set; }
        public FeatureAlgorithm Algorithm { get; set; }
        public FeatureTypeNumber TypeNumber { get; set; }
        public TableInfo ReferenceTable { get; set; }
    }

    public class TableInfo
    {
        public string TableName { get; set; }
    }

    public enum FeatureAlgorithm
    {
        Normal,
        Sum,
        Count
    }

    public enum FeatureTypeNumber
    {
        String,
        Kontrahent
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ActionAttribute : Attribute
    {
        public ActionAttribute(string name)
        {
        }

        public UI.ActionIcon Icon { get; set; }
        public UI.ActionMode Mode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ContextAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DictionaryAttribute : Attribute
    {
        public DictionaryAttribute(string name)
        {
        }

        public bool ManualList { get; set; }
    }
}
