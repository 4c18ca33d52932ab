using System;

/// <summary>
/// Closed interval [min, max]; JSON form is [min, max] (RangeConverters), network form min then max.
/// </summary>
[Serializable]
public struct Range<T> where T : IComparable<T> {
    public T min;
    public T max;

    public Range(T min, T max) {
        this.min = min;
        this.max = max;
    }

    public bool Contains(T value) {
        return value.CompareTo(min) >= 0 && value.CompareTo(max) <= 0;
    }

    public override string ToString() {
        return "[" + min + ", " + max + "]";
    }
}
