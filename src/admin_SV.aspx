<%@ Page Language="C#" Inherits="configuration" %>
<body>
<h2>Settings</h2>
<form method="post" action="admin_SV.aspx">
<input type="hidden" name="action" value="update" />
<table>
<tr><td>Licence Key</td><td><input type="text" name="licensekey" size="40" value="<%= HttpUtility.HtmlAttributeEncode(licenseKey) %>" /></td></tr>
<tr><td></td><td><%= HttpUtility.HtmlEncode(keyMessage) %></td></tr>
<tr><td>Admin Password</td><td><input type="password" name="adminpassword" value="<%= HttpUtility.HtmlAttributeEncode(adminPassword) %>" /></td></tr>
<tr><td>Index Username</td><td><input type="text" name="indexusername" value="<%= HttpUtility.HtmlAttributeEncode(indexUsername) %>" /></td></tr>
<tr><td>Index User Password</td><td><input type="password" name="indexuserpassword" value="<%= HttpUtility.HtmlAttributeEncode(indexUserPassword) %>" /></td></tr>
</table>
<input type="submit" value="Update" />
</form>
<p>Version <%= productVersion %></p>
</body>
</html>
