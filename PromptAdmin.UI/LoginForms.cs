/*
 * Login page form names, written by name into the activeForm field.
 */
namespace PromptAdmin.UI
{
  internal enum LoginForms
  {
    Login = 0,
    Update = 1,
    Forgot = 2,
    Reset = 3,
    Register = 4
  }
}
