using System.Text;
using System.Text.Json.Nodes;

namespace YScript.ConsoleApp.Dap
{
	/// <summary>
	/// Messages du Debug Adapter Protocol sur un flux : en-tête « Content-Length: N », ligne vide,
	/// puis N octets de JSON UTF-8. Sert au serveur comme au client.
	/// </summary>
	public sealed class DapTransport : IDisposable
	{
		private readonly Stream _stream;
		private readonly object _sendLock = new object();
		private int _seq;

		public DapTransport(Stream stream)
		{
			this._stream = stream;
		}

		/// <summary>False once a send has failed because the other side went away.</summary>
		public bool IsConnected { get; private set; } = true;

		/// <summary>Thread-safe; each call returns the next sequence number from 1.</summary>
		public int NextSeq()
		{
			return Interlocked.Increment(ref this._seq);
		}

		/// <summary>
		/// Sends one whole message; calls from several threads never interleave. A closed stream
		/// drops the message.
		/// </summary>
		public void SendMessage(JsonObject message)
		{
			byte[] body = Encoding.UTF8.GetBytes(message.ToJsonString());
			byte[] header = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");

			lock (this._sendLock)
			{
				if (!this.IsConnected)
				{
					return;
				}

				try
				{
					this._stream.Write(header, 0, header.Length);
					this._stream.Write(body, 0, body.Length);
					this._stream.Flush();
				}
				catch (Exception error) when (error is IOException or ObjectDisposedException)
				{
					this.IsConnected = false;
				}
			}
		}

		/// <summary>Reads the next message; null when the stream ends.</summary>
		public async Task<JsonObject?> ReadMessageAsync(CancellationToken cancellationToken = default)
		{
			int length = -1;

			while (true)
			{
				string? line = await this.ReadHeaderLineAsync(cancellationToken).ConfigureAwait(false);

				if (line == null)
				{
					return null;
				}

				if (line.Length == 0)
				{
					if (length >= 0)
					{
						break;
					}

					continue;
				}

				int colon = line.IndexOf(':');

				if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
				{
					length = int.Parse(line.Substring(colon + 1).Trim());
				}
			}

			byte[] body = new byte[length];

			try
			{
				await this._stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
			}
			catch (EndOfStreamException)
			{
				return null;
			}

			return JsonNode.Parse(body) as JsonObject;
		}

		/// <summary>One header line without its CR LF; null at the end of the stream.</summary>
		private async Task<string?> ReadHeaderLineAsync(CancellationToken cancellationToken)
		{
			StringBuilder line = new StringBuilder();
			byte[] one = new byte[1];

			while (true)
			{
				if (await this._stream.ReadAsync(one, cancellationToken).ConfigureAwait(false) == 0)
				{
					return null;
				}

				if (one[0] == '\n')
				{
					return line.ToString().TrimEnd('\r');
				}

				line.Append((char)one[0]);
			}
		}

		public void Dispose()
		{
			this._stream.Dispose();
		}
	}
}
