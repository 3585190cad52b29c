<%@ Page Language="C#" AutoEventWireup="true" Inherits="PromptAdmin.UI.Login" %>
<!DOCTYPE html>
<html>
<head>
  <title>Prompt administration - sign in</title>
  <style>.form { display: none; } .message { color: #a00; }</style>
</head>
<body>
  <form id="mainForm" runat="server">
    <input type="hidden" id="userId" runat="server" />
    <input type="hidden" id="redirectUrl" runat="server" />
    <input type="hidden" id="activeForm" runat="server" />
    <input type="hidden" id="message" runat="server" />
    <p class="message" id="messageText"></p>

    <fieldset class="form" id="Login">
      <legend>Sign in</legend>
      <label>User name <input name="username" /></label>
      <label>Password <input name="password" type="password" /></label>
      <button id="loginSubmit" runat="server" type="submit">Sign in</button>
      <a href="#" onclick="return show('Forgot')">Forgot password?</a>
      <a href="#" onclick="return show('Register')">Register</a>
    </fieldset>

    <fieldset class="form" id="Update">
      <legend>Choose a new password</legend>
      <label>New password <input name="updatePassword1" type="password" /></label>
      <button id="updateSubmit" runat="server" type="submit">Update password</button>
    </fieldset>

    <fieldset class="form" id="Forgot">
      <legend>Forgot password</legend>
      <label>Email <input name="email" /></label>
      <button id="forgotSubmit" runat="server" type="submit">Send reset code</button>
    </fieldset>

    <fieldset class="form" id="Reset">
      <legend>Reset password</legend>
      <p id="instructions" runat="server"></p>
      <label>User name <input name="userName" /></label>
      <label>Reset code or answer <input name="resetToken" /></label>
      <label>New password <input name="newPassword" type="password" /></label>
      <button id="resetSubmit" runat="server" type="submit">Reset password</button>
    </fieldset>

    <fieldset class="form" id="Register">
      <legend>Register</legend>
      <p id="messageUserRegistration" runat="server"></p>
      <label>Email <input name="emailUserRegistration" /></label>
      <label>First name <input name="firstName" /></label>
      <label>Last name <input name="lastName" /></label>
      <label>Password <input name="passwordUserRegistration" type="password" /></label>
      <label>Password question <input name="passwordQuestion" /></label>
      <label>Password answer <input name="passwordAnswer" /></label>
      <label>Mobile number <input name="mobileNumber" /></label>
      <button id="registerSubmit" runat="server" type="submit">Register</button>
    </fieldset>
  </form>
  <script>
    function show(name) {
      var forms = document.getElementsByClassName('form');
      // Only the shown form's fields are posted: Request.Form is case-insensitive, so "username" (sign in)
      // and "userName" (reset) would otherwise come back joined ("a,b").
      for (var i = 0; i < forms.length; i++) {
        forms[i].style.display = forms[i].id === name ? 'block' : 'none';
        forms[i].disabled = forms[i].id !== name;
      }
      document.getElementById('activeForm').value = name;
      return false;
    }
    show(document.getElementById('activeForm').value || 'Login');
    document.getElementById('messageText').textContent = document.getElementById('message').value;
  </script>
</body>
</html>
