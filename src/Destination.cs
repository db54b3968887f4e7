/*
 * Defines queue and topic destinations, each identified by a path and a connection string and
 * compared by value, so they can be used as dictionary or set keys. Both classes apply the same
 * rule: instances are equal only when both fields match, and their hashes come from the same two
 * fields.
 */
using System;

namespace MessageHandler.Runtime.AtomicProcessing
{
	public class QueueDestination : IDestination, IEquatable<QueueDestination>
	{
		public QueueDestination(string path, string connectionstring)
		{
			Path = path;
			Connectionstring = connectionstring;
		}

		public string Path { get; private set; }

		public string Connectionstring { get; private set; }

		public override bool Equals(object other)
		{
			// The as cast yields null for any other type, including a TopicDestination with
			// identical values, so such comparisons return false.
			return Equals(other as QueueDestination);
		}

		public bool Equals(QueueDestination other)
		{
			if (other == null)
				return false;

			var result = true;

			result = result && Path == other.Path;
			result = result && Connectionstring == other.Connectionstring;

			return result;
		}

		public override int GetHashCode()
		{
			var result = 0;

			// A null field adds 0 to the XOR, so an instance with both fields null hashes to 0.
			result = result ^ (Path == null ? 0 : Path.GetHashCode());
			result = result ^ (Connectionstring == null ? 0 : Connectionstring.GetHashCode());

			return result;
		}
	}

	public class TopicDestination : IDestination, IEquatable<TopicDestination>
	{
		public TopicDestination(string path, string connectionstring)
		{
			Path = path;
			Connectionstring = connectionstring;
		}

		public string Path { get; private set; }

		public string Connectionstring { get; private set; }

		public override bool Equals(object other)
		{
			// As in the queue class, a QueueDestination never equals a TopicDestination.
			return Equals(other as TopicDestination);
		}

		public bool Equals(TopicDestination other)
		{
			if (other == null)
				return false;

			var result = true;

			result = result && Path == other.Path;
			result = result && Connectionstring == other.Connectionstring;

			return result;
		}

		public override int GetHashCode()
		{
			var result = 0;

			result = result ^ (Path == null ? 0 : Path.GetHashCode());
			result = result ^ (Connectionstring == null ? 0 : Connectionstring.GetHashCode());

			return result;
		}
	}
}
