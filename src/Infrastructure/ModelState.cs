using GarsaTec.Definitions;
using GarsaTec.Implementations;
using GarsaTec.Settings;

namespace GarsaTec.Infrastructure
{
    /// <summary>
    /// Runtime state of a single active CRUD model.
    /// </summary>
    public class ModelState
    {
        /// <summary>
        /// InitializeModelStateAsync sets every property, so the null! defaults never survive
        /// construction.
        /// </summary>
        public ModelConfig Config { get; set; } = null!;
        public CRUDAssembly Assembly { get; set; } = null!;
        public IRepository Repository { get; set; } = null!;
        public Type[] HandlerTypes { get; set; } = null!;
        public string[] CommandNames { get; set; } = null!;
    }
}
