/*
 * Text output in line and inline forms, each plain or with format arguments.
 */
namespace UtilitiesLib.IO
{
    public interface IWriter
    {
        void WriteLine(string str);
        void Write(string str);

        void WriteLine(string format, params object[] args);
        void Write(string format, params object[] args);
    }
}
