/*
 * Describes one generated model: its name, table, key (by default a long Id with identity on),
 * model kind, properties and handler list.
 */
using GarsaTec.Syntax.Common;
using SAL.API.Schema;

namespace GarsaTec.Settings;

public class ModelConfig
{
    public string Name { get; set; }
    public string Table { get; set; }
    public string KeyName { get; set; } = "Id";
    public string KeyType { get; set; } = "long";
    public string ServiceType { get; set; }
    public string Type { get; set; }
    public bool Identity { get; set; } = true;
    public PropertyConfig[] Properties { get; set; }
    public string[] Handlers { get; set; }

    /// <summary>
    /// Type names built by interpolating the model use Name.
    /// </summary>
    public override string ToString() => Name;
}
