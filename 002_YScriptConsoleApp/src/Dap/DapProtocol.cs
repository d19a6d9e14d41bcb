/*
 * Builds Debug Adapter Protocol messages as JsonObject nodes, where requests, responses and events
 * share the seq and type header. Optional arguments, message or body members are added only when
 * they are not null.
 */
using System.Text.Json.Nodes;

namespace YScript.ConsoleApp.Dap
{
	/// <summary>Génération des messages du Debug Adapter Protocol (JsonObject System.Text.Json.Nodes).</summary>
	public static class DapProtocol
	{
		public static JsonObject Request(int seq, string command, JsonObject? arguments = null)
		{
			JsonObject request = new JsonObject
			{
				["seq"] = seq,
				["type"] = "request",
				["command"] = command
			};

			if (arguments != null)
			{
				request["arguments"] = arguments;
			}

			return request;
		}

		/// <summary>
		/// seq comes from the sender's own counter, while requestSeq echoes the seq of the request
		/// being answered so the client can pair them.
		/// </summary>
		public static JsonObject Response(int seq, int requestSeq, string? command, bool success, JsonObject? body = null, string? message = null)
		{
			JsonObject response = new JsonObject
			{
				["seq"] = seq,
				["type"] = "response",
				["request_seq"] = requestSeq,
				["command"] = command,
				["success"] = success
			};

			if (message != null)
			{
				response["message"] = message;
			}

			if (body != null)
			{
				response["body"] = body;
			}

			return response;
		}

		public static JsonObject Event(int seq, string eventName, JsonObject? body = null)
		{
			JsonObject evt = new JsonObject
			{
				["seq"] = seq,
				["type"] = "event",
				["event"] = eventName
			};

			if (body != null)
			{
				evt["body"] = body;
			}

			return evt;
		}
	}
}
