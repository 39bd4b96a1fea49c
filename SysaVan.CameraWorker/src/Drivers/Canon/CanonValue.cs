using System.Globalization;

using SysaVan.CameraWorker.Drivers.Canon.Native;

namespace SysaVan.CameraWorker.Drivers.Canon;

/// <summary>One value a camera property enumerates, in the notation Canon's own screens use.</summary>
internal sealed record CanonValue(uint Code, string Text, bool Offered = true);

/// <summary>
/// A camera property the worker reads or sets, with what its enumeration values mean.
/// </summary>
/// <remarks>
/// Properties are enumerated as codes and read back as codes; only what each code <i>means</i> lives here.
/// </remarks>
internal sealed class CanonProperty
{
    /// <summary>
    /// A null table marks a property whose codes are their own values, as with Kelvin.
    /// </summary>
    private readonly Dictionary<uint, CanonValue>? _values;

    /// <param name="table">
    /// What each code means. Codes it misses read back as <c>0x0123ABCD</c> and are not offered.
    /// </param>
    public CanonProperty(string name, EdsPropertyId readFrom, EdsPropertyId setOn, IEnumerable<CanonValue> table)
        : this(name, readFrom, setOn, table.ToDictionary(v => v.Code))
    {
    }

    /// <summary>A property the driver reads and writes with the same <see cref="EdsPropertyId"/>.</summary>
    public CanonProperty(string name, EdsPropertyId property, IEnumerable<CanonValue> table)
        : this(name, property, property, table)
    {
    }

    /// <summary>
    /// White balance in kelvins: a property with no table, read and written with the same
    /// <see cref="EdsPropertyId"/>; every code reads as its own number and is offered.
    /// </summary>
    public static CanonProperty Kelvin(string name, EdsPropertyId property) => new(name, property, property, (Dictionary<uint, CanonValue>?)null);

    /// <summary>
    /// All public constructors end here; ToDictionary on the way in throws on a duplicate code, so
    /// each table must list each code once.
    /// </summary>
    private CanonProperty(string name, EdsPropertyId readFrom, EdsPropertyId setOn, Dictionary<uint, CanonValue>? values)
    {
        Name = name;
        ReadFrom = readFrom;
        SetOn = setOn;
        _values = values;
    }

    public string Name { get; }

    /// <summary>The property a reading takes.</summary>
    public EdsPropertyId ReadFrom { get; }

    /// <summary>The property a change goes to.</summary>
    public EdsPropertyId SetOn { get; }

    /// <summary>
    /// Every value the table lists, offered or not — empty for a property without a table.
    /// </summary>
    public IReadOnlyCollection<CanonValue> Table => (IReadOnlyCollection<CanonValue>?)_values?.Values ?? [];

    /// <summary>The caption the body gives <paramref name="code"/> — <c>0x0123ABCD</c> when unlisted.</summary>
    public string Text(uint code)
    {
        // A table-less property shows its code as a decimal number, so 5200 reads "5200".
        if (_values == null)
            return code.ToString(CultureInfo.InvariantCulture);

        // An unknown code is shown as hex, and Offers rejects it, so it can be read but never
        // picked.
        return _values.TryGetValue(code, out var value) ? value.Text : $"0x{code:X}";
    }

    /// <summary>The captions of the offered values in <paramref name="desc"/>, distinct, in its order.</summary>
    public IReadOnlyList<string> Allowed(IReadOnlyList<int> desc) => desc.Select(AsCode).Where(Offers)
        .Select(Text).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// The code the body gives <paramref name="text"/>, among the values in <paramref name="desc"/>
    /// that carry it — <c>false</c> when none of them is that caption.
    /// </summary>
    public bool TryCode(string text, IReadOnlyList<int> desc, out uint code)
    {
        // The first offered code whose caption matches wins, so if two codes share a caption the
        // earlier one in desc is chosen.
        foreach (var value in desc)
        {
            code = AsCode(value);
            if (Offers(code) && string.Equals(Text(code), text, StringComparison.Ordinal))
                return true;
        }

        // Zero here is only a filler for the out value and means nothing without the true return.
        code = 0;
        return false;
    }

    /// <summary>
    /// Descriptor entries arrive as int; the reinterpretation keeps the bits, so a negative int
    /// such as −12 becomes 0xFFFFFFF4.
    /// </summary>
    private static uint AsCode(int value) => (uint)value;

    /// <summary>Whether the table lists <paramref name="code"/> as one to offer.</summary>
    private bool Offers(uint code) => _values == null || (_values.TryGetValue(code, out var value) && value.Offered);
}
