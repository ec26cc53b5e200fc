namespace TorbeNor.Views;

public partial class SignStampDialog
{
}
