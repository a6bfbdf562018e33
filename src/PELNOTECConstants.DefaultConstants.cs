using SAL.API;
using SAL.API.Schema;

namespace GarsaTec;

public partial class GeneralConstants
{
}
