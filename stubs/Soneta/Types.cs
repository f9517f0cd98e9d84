// A stand-in for the host framework's Soneta.Types: dates, date ranges and amounts.
namespace Soneta.Types
{
    public readonly record struct Date(DateTime Value) : IFormattable
    {
        public static readonly Date Empty = default;
        public static Date Today => DateTime.Today;
        public bool IsNull => this == Empty;

        public static implicit operator DateTime(Date date) => date.Value;
        public static implicit operator Date(DateTime dateTime) => new Date(dateTime.Date);

        public static bool operator <=(Date a, Date b) => a.Value <= b.Value;
        public static bool operator >=(Date a, Date b) => a.Value >= b.Value;

        public string ToString(string format) => Value.ToString(format);
        public string ToString(string format, IFormatProvider provider) => Value.ToString(format ?? "yyyy-MM-dd", provider);
    }

    public readonly record struct FromTo(Date From, Date To)
    {
        public static readonly FromTo Empty = new FromTo(Date.Empty, Date.Empty);
        public static readonly FromTo All = new FromTo(new DateTime(1900, 1, 1), new DateTime(9999, 12, 31));

        public bool Contains(Date date) => From <= date && date <= To;
        public override string ToString() => $"{From:yyyy-MM-dd}..{To:yyyy-MM-dd}";
    }

    public readonly record struct Currency(decimal Value, string Symbol = "PLN")
    {
        public static readonly Currency Zero = new Currency(0m);

        public static bool operator >(Currency a, Currency b) => a.Value > b.Value;
        public static bool operator <(Currency a, Currency b) => a.Value < b.Value;
        public bool IsSystemSymbol() => Symbol == "PLN";
    }
}
