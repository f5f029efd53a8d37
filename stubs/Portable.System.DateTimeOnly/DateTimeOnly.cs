// Stand-in for the package Portable.System.DateTimeOnly (not served here): System.DateOnly and
// System.TimeOnly for net48, with only the members that the app and Ical.Net 5.2.4's
// netstandard2.0 build call. TimeOnly reads and writes the text "06:00:00", as .NET does, both
// through the configuration binder (TypeConverter) and through System.Text.Json.
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace System
{
    public readonly struct DateOnly : IComparable<DateOnly>, IEquatable<DateOnly>, IFormattable
    {
        private readonly DateTime _date;

        public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

        private DateOnly(DateTime date) => _date = date.Date;

        public int Year => _date.Year;
        public int Month => _date.Month;
        public int Day => _date.Day;

        public static DateOnly FromDateTime(DateTime dateTime) => new DateOnly(dateTime);

        public DateOnly AddDays(int value) => new DateOnly(_date.AddDays(value));
        public DateOnly AddMonths(int value) => new DateOnly(_date.AddMonths(value));
        public DateOnly AddYears(int value) => new DateOnly(_date.AddYears(value));

        public DateTime ToDateTime(TimeOnly time) => _date + time.ToTimeSpan();

        public int CompareTo(DateOnly other) => _date.CompareTo(other._date);
        public bool Equals(DateOnly other) => _date == other._date;
        public override bool Equals(object obj) => obj is DateOnly other && Equals(other);
        public override int GetHashCode() => _date.GetHashCode();

        public static bool operator ==(DateOnly left, DateOnly right) => left.Equals(right);
        public static bool operator !=(DateOnly left, DateOnly right) => !left.Equals(right);
        public static bool operator <(DateOnly left, DateOnly right) => left._date < right._date;
        public static bool operator >(DateOnly left, DateOnly right) => left._date > right._date;
        public static bool operator <=(DateOnly left, DateOnly right) => left._date <= right._date;
        public static bool operator >=(DateOnly left, DateOnly right) => left._date >= right._date;

        public override string ToString() => ToString("d", null);
        public string ToString(string format, IFormatProvider provider) => _date.ToString(string.IsNullOrEmpty(format) ? "d" : format, provider);
    }

    [TypeConverter(typeof(TimeOnlyTypeConverter))]
    [JsonConverter(typeof(TimeOnlyJsonConverter))]
    public readonly struct TimeOnly : IComparable<TimeOnly>, IEquatable<TimeOnly>, IFormattable
    {
        private readonly TimeSpan _time;

        public TimeOnly(int hour, int minute) : this(hour, minute, 0) { }

        public TimeOnly(int hour, int minute, int second) : this(new TimeSpan(hour, minute, second)) { }

        private TimeOnly(TimeSpan time)
        {
            if (time < TimeSpan.Zero || time.Days > 0)
                throw new ArgumentOutOfRangeException(nameof(time), "The time of day must be between 00:00:00 and 23:59:59.");
            _time = time;
        }

        public static TimeOnly MinValue => default;

        public int Hour => _time.Hours;
        public int Minute => _time.Minutes;
        public int Second => _time.Seconds;

        public static TimeOnly FromDateTime(DateTime dateTime) => new TimeOnly(dateTime.TimeOfDay);
        /// <summary>
        /// Parsing goes through TimeSpan with the invariant culture, so text such as "6:00 PM"
        /// throws; .NET's TimeOnly.Parse reads times in the current culture, AM/PM included.
        /// </summary>
        public static TimeOnly Parse(string text) => new TimeOnly(TimeSpan.Parse(text, CultureInfo.InvariantCulture));

        public TimeSpan ToTimeSpan() => _time;

        public int CompareTo(TimeOnly other) => _time.CompareTo(other._time);
        public bool Equals(TimeOnly other) => _time == other._time;
        public override bool Equals(object obj) => obj is TimeOnly other && Equals(other);
        public override int GetHashCode() => _time.GetHashCode();

        public static bool operator ==(TimeOnly left, TimeOnly right) => left.Equals(right);
        public static bool operator !=(TimeOnly left, TimeOnly right) => !left.Equals(right);
        public static bool operator <(TimeOnly left, TimeOnly right) => left._time < right._time;
        public static bool operator >(TimeOnly left, TimeOnly right) => left._time > right._time;
        public static bool operator <=(TimeOnly left, TimeOnly right) => left._time <= right._time;
        public static bool operator >=(TimeOnly left, TimeOnly right) => left._time >= right._time;

        // Without a format, the invariant "HH:mm:ss" text that .NET writes to JSON; a format is a TimeSpan format (e.g. hh\:mm).
        public override string ToString() => ToString(null, null);
        /// <summary>
        /// With no format, .NET's TimeOnly gives the current culture's short time, such as "6:00
        /// AM", and it takes DateTime-style formats like "HH:mm"; this one gives "06:00:00" and
        /// takes TimeSpan formats.
        /// </summary>
        public string ToString(string format, IFormatProvider provider) => _time.ToString(string.IsNullOrEmpty(format) ? "c" : format, provider);
    }

    internal sealed class TimeOnlyTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value is string text ? TimeOnly.Parse(text) : base.ConvertFrom(context, culture, value);

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            destinationType == typeof(string) && value is TimeOnly time ? time.ToString() : base.ConvertTo(context, culture, value, destinationType);
    }

    internal sealed class TimeOnlyJsonConverter : JsonConverter<TimeOnly>
    {
        public override TimeOnly Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => TimeOnly.Parse(reader.GetString());

        public override void Write(Utf8JsonWriter writer, TimeOnly value, JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
    }
}
