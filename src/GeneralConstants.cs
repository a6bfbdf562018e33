namespace GarsaTec;

public partial class GeneralConstants
{
}
