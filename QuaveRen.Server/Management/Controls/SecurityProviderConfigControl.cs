/*
 * An ASP.NET control for the management pages that lets an administrator pick the active security
 * provider, edit its settings, test a login against unsaved settings, and apply the choice. OnInit
 * builds the same control tree on every request. On the first request, OnLoad fills the provider
 * drop-down from the registry. On later postbacks it either dispatches an "apply" request or
 * rebuilds the setting rows when the selection changed. The selected key is kept in session state,
 * and CreateSettingsRows reads it. RenderScript hands client IDs and an empty mapping-row template
 * to the client script. Applying saves everything, rewrites web.config, signs the administrator
 * out and redirects to the login page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Management.Controls;
using QuaveRen.Server.Management.Controls.CallbackContract;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Security;
using ActiveServerServicing = QuaveRen.Server.Servicing.IServiceProvider;
using ScriptConst = QuaveRen.Server.Management.Controls.Const;

namespace QuaveRen.Server.Management.Controls
{
    [ToolboxItem(false)]
    public sealed class SecurityProviderConfigControl : CommandBasedCallbackableControl, IPostBackEventHandler
    {
        /// <summary>
        /// The session key that holds the selected provider, plus the HTML attribute names written
        /// onto each name cell by NewNameCell.
        /// </summary>
        private static class Const
        {
            public const string CurrentProviderSessionKey = "$CSPKey";
            public const string SettingNameAttribute = "setting-name";
            public const string SettingTypeAttribute = "setting-type";
            public const string SettingPrefixAttribute = "setting-prefix";
        }

        /// <summary>
        /// CSS class names put on the rendered markup. The test-login, test-password and
        /// test-result classes mark the inputs of the test section.
        /// </summary>
        private static class Css
        {
            public const string ConfirmDialogContent = "sps-dialog";
            public const string NameCell = "sps-name";
            public const string ValueCell = "sps-value";
            public const string PropertiesTitleRow = "sps-settings-title";
            public const string SettingRow = "sps-setting-row";
            public const string ContainerTable = "sps-container";
            public const string NotAvailBanner = "sps-notavail-banner";
            public const string TitleRow = "sps-title-row";
            public const string HelpIcon = "helpicon";

            public const string TestLogin = "sps-test-login";
            public const string TestPassword = "sps-test-password";
            public const string TestResult = "sps-test-result";
        }

        /// <summary>
        /// Server IDs of child controls. The client IDs of the drop-down and the apply button, and
        /// the dialog itself, are passed to the client initialize call in RenderScript.
        /// </summary>
        private static class Ids
        {
            public const string ApplyButton = "_apply";
            public const string Providers = "_providers";
            public const string DialogOk = "_okButton";
            public const string Dialog = "_switchConfirmationDialog";
        }

        /// <summary>
        /// The provider key that switches on the LDAP-only behaviour: the user-context mapping
        /// table, role filtering in the test command, and clearing of stored mappings on apply.
        /// </summary>
        private const string LdapProviderKey = "QuaveRen.Server.ActiveDirectorySecurityProvider.ActiveDirectorySecurityProviderFactory";
        /// <summary>
        /// A setting whose key starts with this prefix is a user-context mapping. For the LDAP key
        /// it is split out into its own table and shown without the prefix.
        /// </summary>
        private const string UserContextPrefix = "UserContext.";

        /// <summary>
        /// Service provider given to the throwaway registry in TestProviderCommand. It answers only
        /// IConfiguration, building a new in-memory store on each request, and throws
        /// InvalidOperationException for any other type.
        /// </summary>
        private class ServiceProvider : ActiveServerServicing
        {
            public T Get<T>() where T : class
            {
                if (typeof(T) == typeof(IConfiguration))
                    return new TemporaryConfigurationService() as T;

                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// In-memory IConfiguration that ignores the section argument, so every section reads and
        /// writes one dictionary. Set replaces the dictionary reference rather than merging into
        /// it.
        /// </summary>
        private class TemporaryConfigurationService : IConfiguration
        {
            IDictionary<string, string> _settings = new Dictionary<string, string>();

            public IDictionary<string, string> Get(ConfigurationSection section)
            {
                return _settings;
            }

            public void Set(ConfigurationSection section, IDictionary<string, string> settings)
            {
                _settings = settings;
            }
        }
        private DropDownList _providerList;
        private Button _applyChanges;
        private Table _settingsTable;
        private Dialog _dialog;
        private Label _ldapSettingsTitle;
        private Table _ldapSettingsTable;
        private Label _testTitle;
        private Table _testTable;
        private TextBox _testResults;

        /// <summary>
        /// Callback command that tries credentials against the settings currently entered in the
        /// browser, without touching the real registry. Empty login or password returns a message
        /// early. Otherwise it builds a SecurityProvidersRegistry over in-memory configuration,
        /// loads the submitted settings, creates the provider and attempts authentication. The text
        /// report is returned through testResult.
        /// </summary>
        [Command("testProvider")]
        internal void TestProviderCommand(string testLogin, string testPassword, string testProviderSettings, out string testResult)
        {
            // The settings arrive as a JSON CallbackRequest, and only its CommandArgs are used.
            // They are expected to include "$provider", which names the provider under test.
            var settings = testProviderSettings.ConvertFromJson<CallbackRequest>().CommandArgs;
            if (String.IsNullOrEmpty(testLogin))
            {
                testResult = SR.SecurityProviderConfig_LoginIsEmpty;
                return;
            }
            if (String.IsNullOrEmpty(testPassword))
            {
                testResult = SR.SecurityProviderConfig_PasswordIsEmpty;
                return;
            }
            try
            {
                var registry = new SecurityProvidersRegistry(new ServiceProvider());
                var providerName = settings["$provider"];
                // Every submitted pair is saved under the provider name, including "$provider"
                // itself. The apply path, by contrast, filters that key out.
                foreach (var setting in settings)
                {
                    registry.SaveSetting(providerName, setting.Key, setting.Value);
                }
                // The current key is assigned only after all settings are written.
                // CreateCustomProvider is called after both steps.
                registry.CurrentProviderKey = providerName;
                ISecurityProvider customProvider;
                // Failures while constructing the provider are formatted with the whole exception
                // object, so the report carries the exception's full ToString text. Failures later
                // on fall to the outer catch, which reports only e.Message.
                try
                {
                    customProvider = registry.CreateCustomProvider();
                }
                catch (Exception e)
                {
                    testResult = string.Format(SR.SecurityProviderConfig_ProviderTestFailed, e);
                    return;
                }
                // The admin context is read before the login attempt, so it appears in the report
                // whether authentication succeeds or fails.
                var adminContext = customProvider.GetAdminContext();
                var token = customProvider.CreateToken(testLogin, testPassword, null);
                // A null or empty token counts as a failed login, and the failure report is built
                // from the admin context alone.
                var isAuthenticated = !string.IsNullOrEmpty(token);
                if (isAuthenticated)
                {
                    var userContext = customProvider.GetUserContext(token);
                    var userDescription = customProvider.GetUserDescription(token);
                    IEnumerable<IRole> userRoles = null;
                    // Only the LDAP provider gets role information. Every role name known to
                    // ASP.NET Roles is wrapped in a Role and filtered by the provider. For other
                    // providers userRoles stays null and no groups section is printed.
                    if (registry.CurrentProviderKey == LdapProviderKey)
                    {
                        var allRoles = System.Web.Security.Roles.GetAllRoles();
                        userRoles = customProvider.FilterRoles(token, allRoles.Select(x => new Role { Name = x }).ToArray());
                    }
                    // The token is released once context, description and roles have been read,
                    // and before the report text is built.
                    customProvider.DisposeToken(token);
                    testResult = FormatProviderTestingResult(true, userContext, userDescription, userRoles, adminContext);
                }
                else
                {
                    testResult = FormatProviderTestingResult(adminContext);
                }
            }
            catch (Exception e)
            {
                testResult = string.Format(SR.SecurityProviderConfig_ProviderTestFailed, e.Message);
            }
        }

        /// <summary>
        /// Minimal IRole that carries only a name; it wraps plain role names for FilterRoles.
        /// </summary>
        class Role : IRole
        {
            public string Name { get; set; }
        }

        /// <summary>
        /// Manifest resource name of the client script that belongs to this control.
        /// </summary>
        protected override string ResourceScript
        {
            get
            {
                return "QuaveRen.Server.Management.Resources.Scripts.SecurityProviderConfigControl.js";
            }
        }

        /// <summary>
        /// Renders an empty mapping row to an HTML string and passes it, with this control's
        /// UniqueID, the drop-down and apply-button client IDs and the dialog, to the client-side
        /// initialize call. The script block is registered under InstanceName + "_initialize",
        /// which keeps one block per control instance.
        /// </summary>
        protected override void RenderScript()
        {
            base.RenderScript();

            // The template row is built from an all-empty string setting and is enabled. Its name
            // cell is an editable text box carrying the UserContext. prefix attribute, followed by
            // a value text box and a Delete link.
            var htmlLdapSettingRow = GetHtml(CreateLdapSettingRow(new KeyValuePair<string, Setting>("", new Setting("", "", "", "", false, typeof(string))), false));

            // UniqueID is the value OnLoad compares with __EVENTTARGET to decide whether a
            // postback is meant for RaisePostBackEvent.
            var call = this.ToExpression().Invoke("initialize",
                new ScriptConst { Type = typeof(string), Value = this.UniqueID },
                new ScriptConst { Type = typeof(string), Value = _providerList.ClientID },
                new ScriptConst { Type = typeof(string), Value = _applyChanges.ClientID },
                _dialog.ToExpression(),
                new ScriptConst { Type = typeof(string), Value = htmlLdapSettingRow }
            );
            this.Page.ClientScript.RegisterClientScriptBlock(this.GetType(), this.InstanceName + "_initialize", this.ScriptWriter.Write(call), true);
        }

        /// <summary>
        /// The selected provider key lives in Session under $CSPKey so it survives postbacks; a
        /// missing entry reads as "". CreateSettingsRows reads this property, so each caller sets
        /// it before rebuilding rows.
        /// </summary>
        private string CurrentProviderKey
        {
            get { return this.Page.Session[Const.CurrentProviderSessionKey] as string ?? ""; }
            set
            {
                this.Page.Session[Const.CurrentProviderSessionKey] = value;
            }
        }
        /// <summary>
        /// The whole tree is created in OnInit on every request, so the controls exist before Load
        /// and can receive posted values. An inactive license (demo mode) disables the apply
        /// button, the drop-down and the results box, and shows the banner row.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            var isDemoVersion = !IsActivated();
            _applyChanges = new Button
            {
                ID = Ids.ApplyButton,
                Text = SR.SecurityProviderConfig_SaveAllTitle,
                Enabled = !isDemoVersion,
                OnClientClick = "if(confirm('" + SR.SecurityProviderConfig_ConfirmLogout + "')) " + this.InstanceName + ".apply(); else return false;"
            };

            // Layout, top to bottom: provider chooser with help link, properties title and table,
            // LDAP mapping title and table, apply button, test title and table, the results box,
            // and the demo banner.
            this.Controls.Add(new Table
            {
                CssClass = Css.ContainerTable,
                Rows =
                {
                    new TableRow
                    {
                        Cells = { new TableCell
                        {
                            Controls =
                            {
                                new Label { Text = SR.SecurityProviderConfig_ChooseProviderLabel },
                                (_providerList = new DropDownList { ID = Ids.Providers, Enabled = !isDemoVersion })
                            }
                        },
                                  new TableCell
                                  {
                                      Controls =
                                      {
                                          new HyperLink
                                          {
                                          NavigateUrl = SR.SecurityProviderConfigControl_HelpLink,
                                          Target = "_blank",
                                          Controls = { new Label{CssClass = Css.HelpIcon} }
                                      }
                                      }
                                  }
                }},
                    new TableRow
                    {
                        CssClass = Css.TitleRow,
                        Cells = { new TableCell { Controls = { new Label { Text = SR.SecurityProviderConfig_PropertiesTitle } } } }
                    },
                    new TableRow
                    {
                        Cells = { new TableCell { Controls = { (_settingsTable = new Table()) } } }
                    },
                    new TableRow
                    {
                        CssClass = Css.TitleRow,
                        Cells = { new TableCell { Controls = { (_ldapSettingsTitle = new Label { Text = SR.SecurityProviderConfig_LdapSettingsTitle }) } } }
                    },
                    new TableRow
                    {
                        Cells = { new TableCell { Controls = { (_ldapSettingsTable = new Table()) } } }
                    },
                    new TableRow
                    {
                        Cells = { new TableCell { Controls = { _applyChanges, } } }
                    },
                    new TableRow
                    {
                        CssClass = Css.TitleRow,
                        Cells = { new TableCell { Controls = { (_testTitle = new Label { Text = SR.SecurityProviderConfig_LdapTestTitle }) } } }
                    },
                    new TableRow
                    {
                        Cells = { new TableCell { Controls = { (_testTable = new Table()) } } }
                    },
                    new TableRow
                    {
                        Cells =
                        {
                            new TableCell
                            {
                                // Read-only multi-line box that shows the report from the
                                // testProvider command.
                                HorizontalAlign = HorizontalAlign.Center,
                                Controls = { (_testResults = new TextBox {
                                    CssClass = Css.TestResult,
                                    ReadOnly = true,
                                    TextMode = TextBoxMode.MultiLine,
                                    Rows = 10,
                                    Width = new Unit(99.5, UnitType.Percentage),
                                    Enabled = !isDemoVersion
                                }) }
                            }
                        }
                    },
                    new TableRow
                    {
                        Visible = isDemoVersion,
                        Cells = { new TableCell { Controls = { new Label { Text = SR.SecurityProviderConfig_NotSupportedInSmallBusinessEdition } } } },
                        CssClass = Css.NotAvailBanner,
                    }
                }
            });
           
            // Confirmation dialog for switching providers. Its OK button calls the client
            // onSwitchConfirmed(), and the close button, titled Cancel, dismisses it. The dialog
            // is added to Controls after the main table and is also passed to the client
            // initialize call.
            _dialog = new Dialog
            {
                ID = Ids.Dialog,
                ShowStatusBar = false,
                ShowCloseButton = true,
                CloseButtonTitle = SR.DialogButton_Cancel,
                Width = 360,
                Height = 140,
                Title = SR.SecurityProviderConfig_ConfirmChangeProviderTitle,
                Buttons =
                {
                    new DialogButton { Name = SR.DialogButton_Ok, CustomId = Ids.DialogOk, Handler = this.InstanceName + ".onSwitchConfirmed();" }
                },
                Content = new Template(x =>
                {
                    x.Controls.Add(new Panel
                    {
                        CssClass = Css.ConfirmDialogContent,
                        Controls = { new Label { Text = SR.SecurityProviderConfig_ConfirmChangeProvider } }
                    });
                })
            };
            this.Controls.Add(_dialog);
        }

        /// <summary>
        /// A postback either dispatches this control's own event or rebuilds rows after a provider
        /// change. The first request fills the drop-down from the registry and selects the active
        /// provider.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (this.Page.IsPostBack)
            {
                // The postback targets this control when __EVENTTARGET equals its UniqueID. In
                // that case __EVENTARGUMENT, a JSON CallbackRequest, is handed to
                // RaisePostBackEvent.
                if (this.Page.Request.Form["__EVENTTARGET"] == this.UniqueID)
                {
                    this.RaisePostBackEvent(this.Page.Request.Form["__EVENTARGUMENT"]);
                }
                else if (this.CurrentProviderKey != _providerList.SelectedValue)
                {
                    this.CurrentProviderKey = _providerList.SelectedValue;
                    CreateSettingsRows(Registry.ReadSettings(this.CurrentProviderKey));
                }
                return;
            }

            // The registry's active key is read first because the list items and the initial rows
            // both depend on it.
            var currentProviderKey = Registry.CurrentProviderKey;

            _providerList.Items.Clear();
            // Each provider becomes a list item whose value is its key; the "$intrinsic" key is
            // shown under the localized built-in name.
            _providerList.Items.AddRange(Registry.GetProviderList()
                .Select(p => new ListItem(GetProviderName(p), p.Key))
                .ToArray());

            if (_providerList.Items.Count > 0)
            {
                // If the active key is not in the list, no item is explicitly selected. The
                // session key and rows still use the registry's key.
                var li = _providerList.Items.FindByValue(currentProviderKey);
                if (li != null)
                {
                    li.Selected = true;
                }
            }

            this.CurrentProviderKey = currentProviderKey;
            CreateSettingsRows(Registry.ReadSettings(currentProviderKey));
        }

        /// <summary>
        /// Only the "apply" command is handled, and any other command name is ignored. The
        /// submitted args hold "$provider" plus every setting entered in the browser.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            var callbackRequest = eventArgument.ConvertFromJson<CallbackRequest>();
            if (callbackRequest.CommandName == "apply")
            {
                var provider = callbackRequest.CommandArgs["$provider"];
                var registry = Registry;
                // For LDAP, each stored UserContext. setting is first saved as null, and the
                // submitted ones are then written over it. A mapping the user deleted in the
                // browser is therefore left null instead of keeping its old value.
                if (provider == LdapProviderKey)
                {
                    var settings = Registry.ReadSettings(provider);
                    foreach (var key in settings.Keys.Where(x => x.StartsWith(UserContextPrefix)))
                    {
                        registry.SaveSetting(provider, key, null);
                    }
                }
                // "$provider" picks the provider and is not stored as a setting.
                foreach (var arg in callbackRequest.CommandArgs.Where(arg => arg.Key != "$provider"))
                {
                    registry.SaveSetting(provider, arg.Key, arg.Value);
                }
                // The active provider changes both in the registry and in the session before the
                // rows are rebuilt. After that, web.config is rewritten, the administrator is
                // signed out and sent to the login page.
                registry.CurrentProviderKey = provider;
                CurrentProviderKey = provider;
                CreateSettingsRows(registry.ReadSettings(provider));
                RestartAppPool();
                AuthImpl.AdminSignOut();
                FormsAuthentication.RedirectToLoginPage();
            }
        }

        /// <summary>
        /// Rebuilds the three tables from scratch for the provider in CurrentProviderKey, not for
        /// any argument. For example, with the LDAP key and settings Server and UserContext.mail,
        /// Server goes to the properties table and UserContext.mail goes to the mapping table,
        /// shown as "mail".
        /// </summary>
        private void CreateSettingsRows(IEnumerable<KeyValuePair<string, Setting>> inSettings)
        {
            _settingsTable.Rows.Clear();
            _ldapSettingsTable.Rows.Clear();
            _testTable.Rows.Clear();
            // The license is re-checked on each rebuild; an inactive license disables every input
            // and link created below.
            var disableAll = !IsActivated();
            var settings = inSettings.ToArray();
            KeyValuePair<string, Setting>[] ldapSettings = { };
            var key = CurrentProviderKey;
            bool needAddLdapSettings = key == LdapProviderKey;
            if (needAddLdapSettings)
            {
                // Mappings are split off only for the LDAP key. For any other provider,
                // UserContext. settings stay in the ordinary properties table.
                ldapSettings = settings.Where(x => x.Key.StartsWith(UserContextPrefix)).ToArray();
                settings = settings.Where(x => !x.Key.StartsWith(UserContextPrefix)).ToArray();
            }
            _ldapSettingsTitle.Visible = _ldapSettingsTable.Visible = needAddLdapSettings;
            // When the key is "" or "$intrinsic", this flag is true and the whole test section is
            // hidden.
            var needAddTest = key == String.Empty || key == "$intrinsic";
            _testTable.Visible = _testTitle.Visible = _testResults.Visible = !needAddTest;
            // A header row, then one row per remaining setting. In these rows the name is a
            // read-only label with no prefix stripped, and the value is an editable input.
            var rows =
                (new[]
                {
                    new TableRow
                    {
                       CssClass = Css.PropertiesTitleRow,
                       Cells =
                       {
                           new TableHeaderCell
                           {
                               Controls =
                               {
                                   new Label { Text = SR.PropertyEditorPropertyTitle }
                               }
                           },
                           new TableHeaderCell
                           {
                               Controls =
                               {
                                   new Label { Text = SR.PropertyEditorValueTitle }
                               }
                           }
                       }
                    }
                }).Concat(
                    settings.Select(
                        setting =>
                            new TableRow
                            {
                                CssClass = Css.SettingRow,
                                Cells =
                                {
                                    NewNameCell(setting.Value, disableAll, false, ""),
                                    NewValueCell(setting.Value, disableAll)
                                }
                            }));

            _settingsTable.Rows.AddRange(rows.ToArray());

            // With no ordinary settings, only the header row is present, so a message row spanning
            // both columns is added. Its "sps-value" class is the same string as Css.ValueCell.
            if (!settings.Any())
            {
                _settingsTable.Rows.Add(new TableRow
                {
                    Cells =
                    {
                        new TableCell
                        {
                            CssClass = "sps-value",
                            ColumnSpan = 2,
                            Controls =
                            {
                                new Label { Text = SR.SecurityProviderConfig_NoSupportedSettings }
                            }
                        }
                    }
                });
            }

            // The mapping table has a three-column header, one editable row per mapping, and a
            // trailing blank row whose Add link calls the client addRow(event).
            if(needAddLdapSettings)
            {
                _ldapSettingsTable.Rows.Add(new TableRow
                {
                    CssClass = Css.PropertiesTitleRow,
                    Cells =
                    {
                        new TableHeaderCell
                        {
                            Controls =
                            {
                                new Label { Text = SR.SecurityProviderConfig_LdapUserContextAttribiteLabel }
                            }
                        },
                        new TableHeaderCell
                        {
                            Controls =
                            {
                                new Label { Text = SR.SecurityProviderConfig_LdapUserAttribiteLabel }
                            }
                        },
                        new TableHeaderCell
                        {
                            Controls =
                            {
                                new Label { Text = SR.Label_Actions }
                            }
                        }
                    }
                });
                foreach (var setting in ldapSettings)
                {
                    _ldapSettingsTable.Rows.Add(CreateLdapSettingRow(setting, disableAll));
                }
                _ldapSettingsTable.Rows.Add
                (
                    new TableRow
                    {
                        Cells =
                        {
                            new TableCell
                            {
                                CssClass = Css.NameCell,
                            },
                            new TableCell
                            {
                                CssClass = Css.ValueCell,
                            },
                            new TableCell
                            {
                                Controls = {CreateJsLink(SR.ActionLabel_Add, disableAll,
                                    $"javascript:{InstanceName}.addRow(event);")},
                            }
                        }
                    }
                );
            }
            // The test section gives login and password text boxes, marked by their CSS classes,
            // and a link that calls the client testProvider().
            if(!needAddTest)
            {
                _testTable.Rows.Add(new TableRow
                {
                    CssClass = Css.PropertiesTitleRow,
                    Cells =
                    {
                        new TableHeaderCell
                        {
                            Controls =
                            {
                                new Label { Text = SR.SecurityProviderConfig_LdapTestLogin }
                            }
                        },
                        new TableHeaderCell
                        {
                            Controls =
                            {
                                new Label { Text = SR.SecurityProviderConfig_LdapTestPassword }
                            }
                        },
                        new TableHeaderCell
                        {
                            Controls =
                            {
                                new Label { Text = SR.Label_Actions }
                            }
                        }
                    }
                });
                _testTable.Rows.Add(new TableRow
                {
                    Cells =
                    {
                        new TableCell
                        {
                            Controls =
                            {
                                new TextBox
                                {
                                    CssClass = Css.TestLogin,
                                    Width = new Unit("100%"),
                                    Enabled = !disableAll
                                },
                            }
                        },
                        new TableCell
                        {
                            Controls =
                            {
                                new TextBox
                                {
                                    CssClass = Css.TestPassword,
                                    Width = new Unit("100%"),
                                    Enabled = !disableAll
                                },
                            }
                        },
                        new TableCell
                        {
                            HorizontalAlign = HorizontalAlign.Center,
                            Controls = {CreateJsLink(SR.SecurityProviderConfig_TestProvider, disableAll,
                                $"javascript:{InstanceName}.testProvider();")},
                        },
                    }
                });
            }
        }

        /// <summary>
        /// Builds a mapping row: an editable name cell with the UserContext. prefix stripped, an
        /// editable value cell, and a Delete link calling the client removeRow(event). RenderScript
        /// uses it with an empty setting to produce the client-side row template.
        /// </summary>
        private TableRow CreateLdapSettingRow(KeyValuePair<string, Setting> setting, bool disabled)
        {
            return new TableRow
            {
                CssClass = Css.SettingRow,
                Cells =
                {
                    NewNameCell(setting.Value, disabled, true, UserContextPrefix),
                    NewValueCell(setting.Value, disabled),
                    new TableCell
                    {Controls = {CreateJsLink(SR.ActionLabel_Delete, disabled, $"javascript:{InstanceName}.removeRow(event);")}}
                }
            };
        }

        /// <summary>
        /// The link points at "#" and does its work through the onclick attribute; disabled only
        /// sets Enabled to false.
        /// </summary>
        private static HyperLink CreateJsLink(string label, bool disabled, string clickHandler)
        {
            var link = new HyperLink { Text = label, NavigateUrl = "#", Enabled = !disabled };
            link.Attributes.Add("onclick", clickHandler);
            return link;
        }
        /// <summary>
        /// Builds the name cell of a setting row. The prefix is cut only when the name is longer
        /// than the prefix. For example, "UserContext.mail" with the 12-character prefix
        /// "UserContext." becomes "mail", while a name of exactly "UserContext." is left whole. An
        /// empty prefix leaves the name unchanged.
        /// </summary>
        private static TableCell NewNameCell(Setting setting, bool disabled, bool editable, string prefix)
        {
            var name = setting.Name;
            if (!String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(prefix) && name.Length > prefix.Length)
                name = name.Substring(prefix.Length);

            var attrs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(Const.SettingNameAttribute, name),
                new KeyValuePair<string, string>(Const.SettingPrefixAttribute, prefix),
                new KeyValuePair<string, string>(Const.SettingTypeAttribute, setting.Type == typeof(string) ? setting.IsPassword ? "password" : "text" : "bool")
            };
            // A non-empty description becomes the cell's title attribute.
            if (!String.IsNullOrEmpty(setting.Description))
            {
                attrs.Add(new KeyValuePair<string, string>("title", setting.Description));
            }

            // The label or text box shows DisplayName when it is set, and otherwise the stripped
            // name. Either way it is shown as a string.
            var displayName = String.IsNullOrEmpty(setting.DisplayName) ? name : setting.DisplayName;
            return NewCell(Css.NameCell, displayName, typeof(string), disabled, editable, false, attrs.ToArray());
        }

        /// <summary>
        /// Value cells are always editable; the setting's type picks text box or checkbox, and
        /// IsPassword picks the password mode.
        /// </summary>
        private static TableCell NewValueCell(Setting setting, bool disabled)
        {
            return NewCell(Css.ValueCell, setting.Value, setting.Type, disabled, true, setting.IsPassword);
        }

        /// <summary>
        /// Builds a single table cell. Editable string values become a full-width TextBox and other
        /// editable types become a CheckBox; non-editable values become a Label. The extra
        /// attributes are set on the cell, not on the inner control.
        /// </summary>
        private static TableCell NewCell(string cssClass, string value, Type type, bool disabled, bool editable, bool password, params KeyValuePair<string, string>[] attributes)
        {
            var cell = new TableCell {CssClass = cssClass};
            if (editable)
            {
                if (type == typeof(string))
                {
                    var tb = new TextBox
                    {
                        Text = value,
                        Enabled = !disabled,
                        Width = new Unit("100%")
                    };
                    if (password)
                    {
                        tb.TextMode = TextBoxMode.Password;
                        // A password-mode TextBox does not render its Text, so the value attribute
                        // is set directly to prefill the stored value.
                        tb.Attributes.Add("value", value);
                    }
                    cell.Controls.Add(tb);
                }
                else
                {
                    var bool_value = false;
                    // Parsing follows bool.TryParse: "True" or "false" in any case parse, while
                    // null, "" or "yes" leave the box unchecked.
                    bool.TryParse(value, out bool_value);
                    cell.Controls.Add(new CheckBox
                    {
                        Checked = bool_value,
                        Enabled = !disabled,
                        Width = new Unit("100%")
                    });
                }
            }
            else
            {
                cell.Controls.Add(new Label { Text = value });
            }
            if (attributes != null)
            {
                foreach (var attr in attributes)
                {
                    cell.Attributes.Add(attr.Key, attr.Value);
                }
            }
            return cell;
        }

        /// <summary>
        /// Resolved from ServiceFactory on every access rather than cached.
        /// </summary>
        private static ISecurityProvidersRegistry Registry
        {
            get
            {
                return ServiceFactory.Instance.Get<ISecurityProvidersRegistry>();
            }
        }

        /// <summary>
        /// True when a license exists for the controller and its status is Activated or Trial; a
        /// null license info counts as not activated.
        /// </summary>
        private static bool IsActivated()
        {
            ILicenseManager licenseManager = ServiceFactory.Instance.Get<ILicenseManager>();
            LicenseInfo info = licenseManager.GetLicenseInfo(SubjectFactory.GetControllerId());
            return info != null && (info.Status == LicenseStatus.Activated || info.Status == LicenseStatus.Trial);
        }

        /// <summary>
        /// Failure report: no user context, a default description and an empty role list, so only
        /// the status line and the admin context are printed.
        /// </summary>
        private static string FormatProviderTestingResult(UserContext adminContext)
        {
            return FormatProviderTestingResult(false, null, default(UserDescription), new List<IRole>(), adminContext);
        }

        /// <summary>
        /// Builds a plain-text report: a status line, then the user description unless it equals
        /// default(UserDescription), role names when there are any, then user-context and
        /// admin-context pairs. Null or empty collections skip their section. Detail lines are
        /// tab-indented.
        /// </summary>
        private static string FormatProviderTestingResult(bool isAuthenticated, UserContext userContext, UserDescription userDescription, IEnumerable<IRole> userRoles, UserContext adminContext)
        {
            var sb = new StringBuilder();
            sb.AppendLine(isAuthenticated ? SR.SecurityProviderConfig_AuthenticationSuccessful : SR.SecurityProviderConfig_AuthenticationFailed);
            if (!userDescription.Equals(default(UserDescription)))
            {
                sb.AppendLine(SR.SecurityProviderConfig_UserDescription);
                sb.AppendLine(string.Format("\tFriendly user name: {0}", userDescription.FriendlyUserName));
                sb.AppendLine(string.Format("\tEmail: {0}", userDescription.Email));

            }
            if (userRoles != null && userRoles.Count() > 0)
            {
                sb.AppendLine(SR.SecurityProviderConfig_UserGroups);
                foreach (var role in userRoles)
                {
                    sb.AppendLine(string.Format("\t{0}", role.Name));
                }
            }
            if (userContext != null && userContext.Keys.Count() > 0)
            {
                sb.AppendLine(SR.SecurityProviderConfig_UserContext);
                foreach (var key in userContext.Keys)
                {
                    sb.AppendLine(string.Format("\t{0}: {1}", key, userContext.GetValue(key)));
                }
            }
            if (adminContext != null && adminContext.Keys.Count() > 0)
            {
                sb.AppendLine(SR.SecurityProviderConfig_AdminContext);
                foreach (var key in adminContext.Keys)
                {
                    sb.AppendLine(string.Format("\t{0}: {1}", key, adminContext.GetValue(key)));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loads and saves web.config without changing it. ASP.NET restarts the application when
        /// web.config is written.
        /// </summary>
        private static void RestartAppPool()
        {
            var platformPath = HttpContext.Current.Server.MapPath("~");
            var webConfig = Path.Combine(platformPath, "web.config");
            var xdoc = XDocument.Load(webConfig);
            xdoc.Save(webConfig);
        }

        /// <summary>
        /// Renders a control to a string with an empty indent and an empty NewLine, so the markup
        /// comes out on a single line before it is passed to the client script as a string
        /// constant.
        /// </summary>
        private static string GetHtml(Control control)
        {
            var stringBuilder = new StringBuilder();
            using (var stringWriter = new StringWriter(stringBuilder))
            using (var htmlTextWriter = new HtmlTextWriter(stringWriter, "") { NewLine = ""})
            {
                control.RenderControl(htmlTextWriter);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Only the key "$intrinsic", compared case-sensitively, gets the localized built-in name.
        /// Any other provider is shown by the pair's Value.
        /// </summary>
        private static string GetProviderName(KeyValuePair<string, string> kvp)
        {
            if (!string.Equals(kvp.Key, "$intrinsic", StringComparison.InvariantCulture))
                return kvp.Value;
            return SR.SecurityProviderConfig_BuiltInProviderName;
        }
    }
}
