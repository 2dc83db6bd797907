using CommonData;

namespace Main.EnvOptions
{
}
