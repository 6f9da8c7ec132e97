/// <summary>
/// Contract for a unit of work run through one parameterless Run method.
/// </summary>
public interface IThreadRunnable
{
    void Run();
}
