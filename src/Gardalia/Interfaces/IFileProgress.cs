namespace Gardalia.Interfaces
{
    /// <summary>
    /// A progress display for a longer operation on files: what is being worked on, and its end.
    /// </summary>
    public interface IFileProgress
    {
        void SetFilename(string name);
        void CloseForm();
    }
}
