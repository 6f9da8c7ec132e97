/*
 * Extension methods that turn a ValidationResult into Message objects and cap the length of its
 * error and warning lists. ToMessages yields all errors first and then all warnings, and Truncate
 * shortens a clone of the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
  internal static class ValidationExtension
  {
    internal static IEnumerable<Message> ToMessages(this ValidationResult source)
    {
      Func<MessageType, Func<string, Message>> getMessageCtor = messageType => text => new Message { Text = text, MessageType = messageType };

      return source.Errors.Select(getMessageCtor(MessageType.Error)).Concat(source.Warnings.Select(getMessageCtor(MessageType.Warning)));
    }

    /// <summary>
    /// This is a mutable public static field, read on each call of the one-argument Truncate.
    /// </summary>
    public static int DefaultMaxMessageGroupSize = 99;

    public static ValidationResult Truncate(this ValidationResult source)
    {
      return Truncate(source, DefaultMaxMessageGroupSize);
    }

    public static ValidationResult Truncate(this ValidationResult source, int messageGroupSize)
    {
      var result = source.Clone();

      Action<List<string>, string> truncate = (list, kind) =>
      {
        var tail = list.Count - messageGroupSize;

        // A list is cut only when it exceeds the cap by two or more. With a cap of 99, a list of
        // 101 keeps 99 messages and adds "2 more errors.", giving 100 entries; a list of 100 is
        // left whole.
        if (tail > 1)
        {
          list.RemoveRange(messageGroupSize, tail);
          list.Add(string.Format("{0} more {1}.", tail, kind));
        }
      };

      truncate(result.Errors, "errors");
      truncate(result.Warnings, "warnings");

      return result;
    }
  }
}
