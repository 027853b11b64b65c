// Stands in for the Android platform: a cursor over the rows a provider returns.
namespace Android.Database;

public interface ICursor : IDisposable
{
    bool MoveToFirst();
    bool MoveToNext();
    bool IsNull(int columnIndex);
    string? GetString(int columnIndex);
    long GetLong(int columnIndex);
}

// Rows held in memory, as Android's MatrixCursor.
internal sealed class MatrixCursor(List<object?[]> rows) : Java.Lang.Object, ICursor
{
    private int _position = -1;

    public bool MoveToFirst() => (_position = 0) < rows.Count;
    public bool MoveToNext() => (_position = Math.Min(_position + 1, rows.Count)) < rows.Count;
    public bool IsNull(int columnIndex) => rows[_position][columnIndex] is null;
    public string? GetString(int columnIndex) => rows[_position][columnIndex]?.ToString();
    public long GetLong(int columnIndex) => Convert.ToInt64(rows[_position][columnIndex]);

    public void Dispose()
    {
    }
}
