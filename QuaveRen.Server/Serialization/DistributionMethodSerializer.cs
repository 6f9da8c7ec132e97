/*
 * Converts e-mail and file-share distribution methods to and from XML. Serialize puts the element
 * from CreateDistributionMethodElement, which picks a builder by runtime type, into a document and
 * returns the written bytes. Deserialize loads bytes and hands the root to
 * DeserializeDistribution, which finds the method element either as a child or as the element
 * itself. Writer and reader share the names in the two nested constant classes. Null strings are
 * left out on write and read back as null, and the file-share password passes through Encrypt on
 * write and Decrypt on read.
 */
namespace QuaveRen.Server.Serialization
{
  using System;
  using System.IO;
  using System.Xml;
  using System.Xml.Linq;

  using QuaveRen.Server.Scheduling;
  using QuaveRen.Server.Security;

  /// <summary>
  /// Class to serialize distribution method
  /// </summary>
  public class DistributionMethodSerializer : ScheduleSerializerBase
  {
    /// <summary>
    /// Serialize distribution method
    /// </summary>
    /// <param name="distribution"></param>
    /// <returns></returns>
    public static byte[] Serialize(DistributionMethod distribution)
    {
      if (distribution == null) throw new ArgumentNullException("distribution");

      using (var stream = new MemoryStream())
      using (var writer = XmlWriter.Create(stream))
      {
        var xDoc = new XDocument();
        xDoc.Add(CreateDistributionMethodElement(distribution));

        xDoc.Save(writer);
        // The writer buffers its output, so it must be flushed before ToArray reads the stream;
        // otherwise the returned bytes could be incomplete.
        writer.Flush();
        return stream.ToArray();
      }
    }

    /// <summary>
    /// Deserialize distribution method
    /// </summary>
    /// <param name="data"></param>
    public static DistributionMethod Deserialize(byte[] data)
    {
      if (data == null) throw new ArgumentNullException("data");
      using (var stream = new MemoryStream(data))
      using (var reader = XmlReader.Create(stream))
      {
        var xDoc = XDocument.Load(reader);
        // The root is passed as the container, so a document whose root is itself the method
        // element is matched by the name checks in DeserializeDistribution. A root of any other
        // name that has neither child gives null.
        return DeserializeDistribution(xDoc.Root);
      }
    }

    internal static XElement CreateDistributionMethodElement(DistributionMethod method)
    {
      // E-mail is tested before file share; any other subtype, or a null argument, falls through
      // to NotSupportedException.
      var emailDistribution = method as EMailDistribution;
      if (emailDistribution != null)
      {
        return CreateEmailDistributionMethodElement(emailDistribution);
      }
      var fileShareDistribution = method as FileShareDistribution;
      if (fileShareDistribution != null)
      {
        return CreateFileShareDistributionMethodElement(fileShareDistribution);
      }
      throw new NotSupportedException("Distribution method is not supported.");
    }

    private static XElement CreateEmailDistributionMethodElement(EMailDistribution eMailDistribution)
    {
      var containerElement = new XElement(EmailDistributionConstants.ElementName);

      // The two flags are always written, as "true" or "false", while the string properties below
      // appear only when they are not null.
      containerElement.Add(new XElement(EmailDistributionConstants.AsAttachmentElement, eMailDistribution.AsAttachment));
      containerElement.Add(new XElement(EmailDistributionConstants.AsLinkElement, eMailDistribution.AsLink));
      containerElement.AddIfPermitted(eMailDistribution.Subject, EmailDistributionConstants.SubjectElement);
      containerElement.AddIfPermitted(eMailDistribution.MessageBody, EmailDistributionConstants.MessageBodyElement);
      containerElement.AddIfPermitted(eMailDistribution.BaseUri, EmailDistributionConstants.BaseUriElement);
      containerElement.AddIfPermitted(eMailDistribution.AttachmentTemplate, EmailDistributionConstants.AttachmentTemplate);

      // To is written only when set, so a null list is omitted and reads back as null, while an
      // empty list gives an empty To element that reads back as an empty array.
      if (eMailDistribution.To != null)
      {
        containerElement.Add(CreateCollectionElement(eMailDistribution.To, EmailDistributionConstants.ToElement, EmailDistributionConstants.RecipientElement));
      }
      return containerElement;
    }

    private static XElement CreateFileShareDistributionMethodElement(FileShareDistribution fileShareDistribution)
    {
      var containerElement = new XElement(FileShareDistributionConstants.ElementName);
      containerElement.AddIfPermitted(fileShareDistribution.FileName, FileShareDistributionConstants.FileNameElement);
      containerElement.AddIfPermitted(fileShareDistribution.Path, FileShareDistributionConstants.PathElement);
      containerElement.AddIfPermitted(fileShareDistribution.User, FileShareDistributionConstants.UserElement);
      // The stored password is the Encrypt result, which is left out when that result is null.
      containerElement.AddIfPermitted(fileShareDistribution.Password.Encrypt(), FileShareDistributionConstants.PasswordElement);
      // Enum values are written as their names, the form that ParseEnumSafe reads back with
      // Enum.Parse.
      containerElement.Add(new XElement(FileShareDistributionConstants.ExtensionBehaviorElement, fileShareDistribution.ExtensionBehavior));
      containerElement.Add(new XElement(FileShareDistributionConstants.ExistingBehaviorElement, fileShareDistribution.ExistingBehavior));

      return containerElement;
    }

    internal static DistributionMethod DeserializeDistribution(XElement container)
    {
      // container may be a container element if this was a serialization of a schedule (serialization always creates container element) 
      // or just a element if container is distribution method
      var emailDistributionElement = container.Element(EmailDistributionConstants.ElementName);
      // A child element is preferred over the container's own name, and the e-mail form is looked
      // for first, so a container holding both kinds yields the e-mail method.
      if (emailDistributionElement == null && container.Name == EmailDistributionConstants.ElementName)
      {
        emailDistributionElement = container;
      }
      if (emailDistributionElement != null)
      {
        return DeserializeEmailDistribution(emailDistributionElement);
      }

      var fileShareDistributionElement = container.Element(FileShareDistributionConstants.ElementName);
      if (fileShareDistributionElement == null && container.Name == FileShareDistributionConstants.ElementName)
      {
        fileShareDistributionElement = container;
      }
      if (fileShareDistributionElement == null)
      {
        // Neither kind was found, so callers get null rather than an exception.
        return null;
      }

      return DeserializeFileShareDistribution(fileShareDistributionElement);
    }

    internal static EMailDistribution DeserializeEmailDistribution(XElement node)
    {
      return new EMailDistribution
      {
        AsAttachment = node.DeserializeIfExists(EmailDistributionConstants.AsAttachmentElement, ParseBoolSafe),
        AsLink = node.DeserializeIfExists(EmailDistributionConstants.AsLinkElement, ParseBoolSafe),
        BaseUri = node.DeserializeIfExists(EmailDistributionConstants.BaseUriElement),
        Subject = node.DeserializeIfExists(EmailDistributionConstants.SubjectElement),
        MessageBody = node.DeserializeIfExists(EmailDistributionConstants.MessageBodyElement),
        To = node.DeserializeCollection(EmailDistributionConstants.ToElement, EmailDistributionConstants.RecipientElement),
        AttachmentTemplate = node.DeserializeIfExists(EmailDistributionConstants.AttachmentTemplate)
      };
    }

    internal static FileShareDistribution DeserializeFileShareDistribution(XElement node)
    {
      return
        new FileShareDistribution
        {
          FileName = node.DeserializeIfExists(FileShareDistributionConstants.FileNameElement),
          Path = node.DeserializeIfExists(FileShareDistributionConstants.PathElement),
          User = node.DeserializeIfExists(FileShareDistributionConstants.UserElement),
          Password = node.DeserializeIfExists(FileShareDistributionConstants.PasswordElement).Decrypt(),
          ExistingBehavior =
            node.DeserializeIfExists(
              FileShareDistributionConstants.ExistingBehaviorElement,
              ParseEnumSafe<ExistingFileBehavior>),
          ExtensionBehavior =
            node.DeserializeIfExists(
              FileShareDistributionConstants.ExtensionBehaviorElement,
              ParseEnumSafe<FileExtensionBehavior>)
        };
    }

    /// <summary>
    /// These names define the XML layout; if one is renamed, data written under the old name is no
    /// longer found and reads back as null or default.
    /// </summary>
    private static class EmailDistributionConstants
    {
      internal const string ElementName = "EmailDistributionMethod";
      internal const string AsAttachmentElement = "AsAttachment";
      internal const string AsLinkElement = "AsLink";
      internal const string BaseUriElement = "BaseUri";
      internal const string SubjectElement = "Subject";
      internal const string MessageBodyElement = "MessageBody";
      internal const string ToElement = "To";
      internal const string RecipientElement = "Recipient";
      internal const string AttachmentTemplate = "AttachmentTemplate";
    }

    private static class FileShareDistributionConstants
    {
      internal const string ElementName = "FileShareDistributionMethod";
      internal const string FileNameElement = "FileName";
      internal const string PathElement = "Path";
      internal const string UserElement = "User";
      internal const string PasswordElement = "Password";
      internal const string ExistingBehaviorElement = "ExistingBehavior";
      internal const string ExtensionBehaviorElement = "ExtensionBehavior";
    }
  }
}
