using System.Text.Json;
using Wrap.ViewModels.BackupVMs;
using Wrap.ViewModels.Commands.BackupCommands;
using Wrap.ViewModels.Printing;
using static Microsoft.Extensions.Logging.LogLevel;

namespace Wrap.Views;

public partial class SetupBackupPage : BaseContentPage
{
}
