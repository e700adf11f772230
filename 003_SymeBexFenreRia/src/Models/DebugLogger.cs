/*
 * Both overloads discard the data and the file and return an already completed task.
 */
using System.IO;
using System.Threading.Tasks;
using SoldeNia.WPF.Infrastructure.Logging;

namespace SymeBex.FenreRia.Models;

public class DebugLogger : ILogger
{
	public Task LogAsync(string data)
	{
		return Task.CompletedTask;
	}

	public Task LogAsync(string data, FileInfo file)
	{
		return Task.CompletedTask;
	}
}
