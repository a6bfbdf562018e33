/*
 * Runs a CRUD command given as a JObject and returns a JObject result.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GarsaTec.Syntax.Common
{
    public interface ICRUDRepositoryResult
    {
        Task<JObject> GetCRUDResultAsync(JObject command);
    }
}
