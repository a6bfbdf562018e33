/*
 * Root of the CRUD settings: the array of models to generate.
 */
namespace GarsaTec.Settings
{
    public class CRUDConfig
    {
        public ModelConfig[] Models { get; set; }
    }
}
