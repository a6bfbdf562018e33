using PELNOTEC.API;
using PELNOTEC.API.Schema;

namespace GarsaTec;

public partial class GeneralConstants
{
}
