/*
 * Tool contract with a single Setup method that takes a UiGlobal.
 */
using UiSupporting;

namespace Main.Tools
{
    public interface IBrirarelCustom
    {
        void Setup(UiGlobal uiGlobal);
    }
}
