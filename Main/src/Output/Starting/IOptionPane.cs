/*
 * An output option pane with settable visibility, validation and async control refresh.
 */
using System.Threading.Tasks;
using System.Windows;

namespace Main.Output.Starting
{
    public interface IOptionPane
    {
        Visibility Visibility { set; get; }

        void Validate();

        Task UpdateControlsAsync();

    }
}
