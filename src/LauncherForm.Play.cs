namespace LordeLio;

internal sealed partial class LauncherForm
{
    private Task PlayAsync() => throw new NotImplementedException();
}
