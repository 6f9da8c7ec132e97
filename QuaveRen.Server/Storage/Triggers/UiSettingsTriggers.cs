/*
 * Validates UI settings before insert or update and keeps the logo resources in step. The help URL
 * must be absolute when it is set, and each new logo id must name an existing resource. Then, slot
 * by slot, a changed logo deletes the old resource and marks the new one Available.
 */
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Storage.Resources;
using Newtonsoft.Json.Linq;
using TeslaDb;
using TeslaDb.Common;
using TeslaDb.Documents;
using System;
using System.Linq;

namespace QuaveRen.Server.Storage.Triggers
{
	static class UiSettingsTriggers
	{
		public static void Use(DocumentEngineTriggers triggers)
		{
			triggers.BeforeInsert<UiSetting>(UpdateUiCommonSettings);
			triggers.BeforeUpdate<UiSetting>(UpdateUiCommonSettings);
		}

		private static void UpdateUiCommonSettings(TriggerArgs e)
		{
			var settings = e.New.Value.IfNotNull(v => v.ToObject<UiSetting>()).IfNotNull(s => s.CommonSiteSettings);
			// An empty URL passes; a relative one such as "/help" is rejected.
			if (settings != null && !string.IsNullOrEmpty(settings.HelpUrl) && 
				!Uri.IsWellFormedUriString(settings.HelpUrl, UriKind.Absolute))
				throw new ArsException("InvalidHelpUrl", SR.InvalidHelpUrl);

			var newLogos = GetLogos(settings);

			var session = e.Session;
			foreach(var newLogo in newLogos)
				if (newLogo != DocumentId.Null)
					if (ArsDocumentCollections.Resources(session).Get(newLogo) == null)
						throw new DocumentNotFoundException(ArsDocumentCollections.Resources(session).Name, newLogo);

			// On insert e.Old is null, so every old slot becomes DocumentId.Null and only the new
			// logos are made Available.
			var oldSettings = e.Old.IfNotNull(o => o.Value).IfNotNull(v => v.ToObject<UiSetting>()).IfNotNull(s => s.CommonSiteSettings);
			var oldLogos = GetLogos(oldSettings);

			var pairs = newLogos.Zip(oldLogos, (@new, old) => new { New = @new, Old = old });
			foreach (var pair in pairs)
			{
				if (!Equals(pair.New, pair.Old))
				{
					if (pair.Old != DocumentId.Null && ArsDocumentCollections.Resources(session).Get(pair.Old) != null)
					{
						ArsDocumentCollections.Resources(session).Remove(pair.Old);
					}

					if (pair.New != DocumentId.Null)
					{
						ArsDocumentCollections.Resources(session).ChangeStatus(pair.New, DocumentStatus.Available);
					}
				}
			}
		}

		private static DocumentId[] GetLogos(UiCommonSettings settings)
		{
			// Slot order is header, mobile, login, favicon, and both arrays always have four
			// entries so Zip pairs like with like.
			return settings == null ? Enumerable.Repeat(DocumentId.Null, 4).ToArray() : new[] { settings.HeaderLogo, settings.MobileLogo, settings.LoginLogo, settings.Favicon };
		}
	}
}
