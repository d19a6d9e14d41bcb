using System.IO.Pipes;

namespace YScript.ConsoleApp.Dap
{
	/// <summary>Serveur debug adapter : un client sur un tube nommé, une session de débogage.</summary>
	public static class DapServer
	{
		/// <summary>
		/// Serves one client on <paramref name="pipeName"/> until it disconnects or goes away, then
		/// waits for the script and returns its exit code.
		/// </summary>
		public static async Task<int> RunAsync(IScript script, string pipeName, string? program, string[] scriptArgs, CancellationToken cancellationToken)
		{
			if (string.IsNullOrEmpty(program))
			{
				throw new ArgumentException("L'option '--dap' attend un script à déboguer.");
			}

			using NamedPipeServerStream pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1,
				PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
			await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

			using DapTransport transport = new DapTransport(pipe);
			DapDebugSession session = new DapDebugSession(script, transport, program, scriptArgs);

			while (true)
			{
				System.Text.Json.Nodes.JsonObject? request;

				try
				{
					request = await transport.ReadMessageAsync(cancellationToken).ConfigureAwait(false);
				}
				catch (IOException)
				{
					request = null;
				}

				// The client went away: a disconnect request lets a parked script run to its end.
				if (request == null)
				{
					session.Dispatch(DapProtocol.Request(0, "disconnect"));
					break;
				}

				if (!session.Dispatch(request))
				{
					break;
				}
			}

			await session.WaitForScriptThreadAsync().ConfigureAwait(false);
			return session.ExitCode;
		}
	}
}
