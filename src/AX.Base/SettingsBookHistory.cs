/*
 * Clones the freshly read value, then copies onto the clone each settable property that differs
 * between previous and next, so properties left unchanged keep the reread values.
 */
namespace AX;

/// <summary>record 에서 이전 값과 달라진 속성만 다시 읽은 값의 복제본에 옮깁니다</summary>
public static class RecordMerge
{
    public static T Overlay<T>(T previous, T next, T onto) where T : class
    {
        // Uses the record's clone method, so onto itself is not altered; a non-record type has no
        // such method and throws ArgumentException.
        var result = (T)(typeof(T).GetMethod("<Clone>$") ?? throw new ArgumentException("record 형이 아닙니다", nameof(T)))
            .Invoke(onto, null)!;
        foreach (var property in typeof(T).GetProperties())
        {
            if (!property.CanWrite) continue;
            var changed = property.GetValue(next);
            // Example: previous A=1, next A=2, onto A=5 gives A=2; if next A=1, A stays 5.
            if (!Equals(property.GetValue(previous), changed)) property.SetValue(result, changed);
        }
        return result;
    }
}
