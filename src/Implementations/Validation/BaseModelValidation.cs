/*
 * Checks incoming model commands against a ModelConfig and reports field errors in one of two
 * ways: by throwing a validation SalError or by publishing a validation result through the SAL
 * client. Both entry points share one dispatcher that chooses the checks by command name. Only the
 * add and update commands, single and list, run model checks; every other name, known or not, gets
 * a new Validator on which no checks are run.
 */
using Newtonsoft.Json.Linq;
using SAL.API;
using GarsaTec.Settings;
using System.Linq;
using System.Threading.Tasks;

namespace GarsaTec.Implementations.Validation
{
    public abstract class BaseModelValidation(ISalClient client, ModelConfig config)
    {
        private readonly ISalClient _client = client;
        private readonly ModelConfig _config = config;

        public void ValidateCommand(string commandName, JObject command)
        {
            // On this path errors surface as an exception, so a caller that gets past this call
            // knows the command passed.
            Validator validator = Validate(commandName, command, _config);
            if (validator.HasError())
                throw SalError.CreateValidation(validator.GetFieldErrors());
        }
        /// <summary>
        /// On errors this publishes the validation DTO as the command's result and returns false,
        /// so the caller must stop processing the command when it gets false.
        /// </summary>
        public async Task<bool> ValidateCommand(string commandName, JObject command, CommandContext commandContext)
        {
            Validator validator = Validate(commandName, command, _config);
            if (!validator.HasError())
                return true;
            await _client.PublishResultAsync(SalError.CreateValidationDto(validator.GetFieldErrors()), commandContext);
            return false;
        }
        private static Validator Validate(string commandName, JObject command, ModelConfig config)
        {
            Validator result;
            switch (commandName)
            {
                case "Add":
                    result = ValidateAdd(command, config);
                    break;
                case "AddList":
                    result = ValidateAddList(command, config);
                    break;
                case "Update":
                    result = ValidateUpdate(command, config);
                    break;
                case "UpdateList":
                    result = ValidateUpdateList(command, config);
                    break;
                case "Get":
                    result = new Validator();
                    break;
                case "GetList":
                    result = new Validator();
                    break;
                case "GetAll":
                    result = new Validator();
                    break;
                case "UpdateAll":
                    result = new Validator();
                    break;
                case "Delete":
                    result = new Validator();
                    break;
                case "DeleteAll":
                    result = new Validator();
                    break;
                case "DeleteList":
                    result = new Validator();
                    break;
                case "QuerySql":
                    result = new Validator();
                    break;
                case "QueryFilter":
                    result = new Validator();
                    break;
                case "GetHistory":
                    result = new Validator();
                    break;
                case "GetHistories":
                    result = new Validator();
                    break;
                case "ChangeActivity":
                    result = new Validator();
                    break;
                case "ChangeActivityList":
                    result = new Validator();
                    break;
                case "Config":
                    result = new Validator();
                    break;
                default:
                    result = new Validator();
                    break;
            }
            return result;
        }
        private static Validator ValidateAdd(JObject command, ModelConfig config)
        {
            // For Add the command object itself is the model; the add variants pass false as the
            // third argument and the update variants pass true.
            return DtoValidation.ValidateModel(command, config, false);
        }
        private static Validator ValidateAddList(JToken command, ModelConfig config)
        {
            var models = command.Value<JArray>("Models");
            // Each element of Models is checked with a prefix such as "Models[2]." so field errors
            // point at the item; an element that is not a JSON object makes the cast throw
            // InvalidCastException.
            return new Validator(models?.Select((x, index) => DtoValidation.ValidateModel((JObject)x, config, false, $"Models[{index}]."))
             );
        }
        private static Validator ValidateUpdate(JToken command, ModelConfig config)
        {
            // Unlike Add, Update reads the model from the command's Model property instead of from
            // the command itself.
            return DtoValidation.ValidateModel(command.Value<JObject>("Model"), config, true);
        }
        private static Validator ValidateUpdateList(JToken command, ModelConfig config)
        {
            var models = command.Value<JArray>("Models");
            return new Validator(models?.Select((x, index) => DtoValidation.ValidateModel((JObject)x, config, true, $"Models[{index}]."))
             );
        }
    }
}
