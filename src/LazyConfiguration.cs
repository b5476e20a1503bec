namespace SolmeTix.LazyProvider;

/// <summary>
/// Choice between keeping data in process memory, reading it only from the database, or both.
/// </summary>
public enum MemoryUsage
{
    /// <summary>
    /// Вся инфмроация храниться в памяти процесса
    /// </summary>
    MemoryOnly,

    /// <summary>
    /// Только вычитывание информации из базы данных
    /// </summary>
    RestoreOnly,

    /// <summary>
    /// Данные в памяти процесса
    /// </summary>
    MemoryAndRestore
}

public class LazyConfiguration
{
    public MemoryUsage MemoryUsage;
}
