<%@ Page Language="C#" Inherits="tabuladx.logon" %>
<body>
<form id="form1" runat="server">
Password : <input type="password" name="password" />
<input type="submit" value="Log On" />
</form>
</body>
</html>
