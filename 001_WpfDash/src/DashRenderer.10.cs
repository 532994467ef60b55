namespace WpfDash;

public sealed partial class DashRenderer : IDisposable
{
}
