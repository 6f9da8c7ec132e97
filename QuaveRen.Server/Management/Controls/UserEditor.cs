/*
 * Lets an administrator create membership users through a templated form. InitializeTemplate
 * configures the template's validators with the same expressions that the CreateUser overload
 * later applies on the server. The parameterless CreateUser reads the form's five text boxes and
 * passes them to the overload, which validates the input, creates the user through ASP.NET
 * Membership and stores the description as the user's comment. ValidateUser separately checks for
 * a duplicate name or email and for an empty password without creating anything.
 */
using System;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Provides a control for creating and editing user information.
    /// </summary>
    public sealed class UserEditor : TemplatedControl
    {
        /// <summary>
        /// When overridden in a derived class, applies a template to the <see cref="T:System.Web.UI.WebControls.CompositeControl"/> instance.
        /// </summary>
        protected override void InitializeTemplate()
        {
            // The template must contain all four validators, because each lookup result is used
            // without a null check.
            var nameValidator = Container.FindControl<RegularExpressionValidator>("_nameValidator");
            nameValidator.ValidationExpression = InputOutputProcessor.UserNameValidationExpression;
            nameValidator.ErrorMessage = SR.UserNameValidationError;

            var nameLengthValidator = Container.FindControl<RegularExpressionValidator>("_nameLengthValidator");
            nameLengthValidator.ValidationExpression = InputOutputProcessor.UserNameLengthValidationExpression;
            nameLengthValidator.ErrorMessage = SR.UserNameTooLongValidationError;

            var emailValidator = Container.FindControl<RegularExpressionValidator>("_emailValidator");
            emailValidator.ValidationExpression = InputOutputProcessor.EmailValidationExpression;
            emailValidator.ErrorMessage = SR.EmailValidationErrorMessage;

            var descriptionValidator = Container.FindControl<RegularExpressionValidator>("_descriptionValidator");
            descriptionValidator.ValidationExpression = InputOutputProcessor.StringValidationExpression;
            descriptionValidator.ErrorMessage = SR.StringValidationErrorMessage;
        }

        /// <summary>
        /// Pulls raw text from the _name, _password, _confirmPassword, _email and _description
        /// boxes, so it must run after the template has been instantiated.
        /// </summary>
        public MembershipUser CreateUser()
        {
            var nameBox = Container.FindControl<TextBox>("_name");
            var name = nameBox.Text;

            var passwordBox = Container.FindControl<TextBox>("_password");
            var password = passwordBox.Text;

            var confirmPasswordBox = Container.FindControl<TextBox>("_confirmPassword");
            var confirmPassword = confirmPasswordBox.Text;

            var emailBox = Container.FindControl<TextBox>("_email");
            var email = emailBox.Text;

            var descriptionBox = Container.FindControl<TextBox>("_description");
            var description = descriptionBox.Text;

            return CreateUser(name, password, confirmPassword, email, description);
        }

        public MembershipUser CreateUser(string name, string password, string confirmPassword, string email, string description)
        {
            // The confirmation check comes first and uses ordinal string equality, so a mismatch
            // throws ValidationException before the name or email is examined.
            if (password != confirmPassword)
            {
                throw new ValidationException(SR.UserEditor_PasswordAndConfirmationPasswordMustMatch);
            }

            // Only the name and email are rechecked on the server; the length and description
            // expressions set in InitializeTemplate are not applied here.
            var nameRegex = new Regex(InputOutputProcessor.UserNameValidationExpression);
            if (!nameRegex.IsMatch(name))
            {
                throw new ValidationException(SR.UserNameValidationError);
            }

            var emailRegex = new Regex(InputOutputProcessor.EmailValidationExpression);
            if (!emailRegex.IsMatch(email))
            {
                throw new ValidationException(SR.EmailValidationErrorMessage);
            }

            MembershipCreateStatus status;
            // No password question or answer is passed, and the account is created as approved.
            var user = Membership.CreateUser(name, password, email, null, null, true, out status);

            switch (status)
            {
                case MembershipCreateStatus.Success:
                    // Membership.CreateUser takes no comment, so the description is written in a
                    // second update after the user exists.
                    user.Comment = description;
                    Membership.UpdateUser(user);
                    return user;

                // Each known failure status becomes an ArgumentException with a localized message;
                // any other status, such as ProviderError, falls to the default branch.
                case MembershipCreateStatus.InvalidUserName:
                    throw new ArgumentException(SR.UserEditor_UserNameIsInvalid);

                case MembershipCreateStatus.InvalidPassword:
                    throw new ArgumentException(SR.UserEditor_PasswordIsInvalid);

                case MembershipCreateStatus.InvalidEmail:
                    throw new ArgumentException(SR.UserEditor_EmailIsInvalid);

                case MembershipCreateStatus.DuplicateUserName:
                    throw new ArgumentException(SR.UserEditor_UserNameHasDuplicate);

                case MembershipCreateStatus.DuplicateEmail:
                    throw new ArgumentException(SR.UserEditor_EmailIsAlreadyInUse);

                default:
                    throw new ArgumentException("Unknown error has occured.");
            }
        }

        /// <summary>
        /// Checks run in order: duplicate name, empty password, mismatched confirmation, duplicate
        /// email. The first failure throws, so a taken name is reported even when the passwords
        /// also differ. A mismatch throws ValidationException, while every other failure throws
        /// ArgumentException.
        /// </summary>
        internal void ValidateUser(string userName, string password, string confirmPassword, string email)
        {
            var userNameExists = Membership.FindUsersByName(userName).Count > 0;
            if (userNameExists)
            {
                throw new ArgumentException(SR.UserEditor_UserNameHasDuplicate);
            }

            // Only null or empty is rejected here; a one-character password passes this check.
            if (password == null || password.Length < 1)
            {
                throw new ArgumentException(SR.UserEditor_PasswordIsInvalid);
            }

            if (password != confirmPassword)
            {
                throw new ValidationException(SR.UserEditor_PasswordAndConfirmationPasswordMustMatch);
            }

            var emailAddressExists = Membership.FindUsersByEmail(email).Count > 0;
            if (emailAddressExists)
            {
                throw new ArgumentException(SR.UserEditor_EmailIsAlreadyInUse);
            }
        }

        /// <summary>
        /// The default template is the UserEditor.ascx embedded resource, resolved to a virtual
        /// path.
        /// </summary>
        protected override ITemplate GetDefaultTemplate()
        {
            return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.UserEditor.ascx"));
        }
    }
}
