<%@ Page Language="C#" %>
<%
    // The frame shows <mode>.aspx with the request's other parameters; no mode shows collections.
    string mode = Request.QueryString["mode"];
    if (String.IsNullOrEmpty(mode)) mode = "collections";
    string page = mode + ".aspx";
    string sep = "?";
    foreach (string key in Request.QueryString.AllKeys)
    {
        if (key == null || key == "mode") continue;
        page += sep + HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(Request.QueryString[key]);
        sep = "&";
    }
%>
<!DOCTYPE html>
<html>
<head>
<title>Tabula DX</title>
<link rel="stylesheet" type="text/css" href="style.css" />
</head>
<body>
<div>
<a href="main.aspx?mode=collections">Collections</a> |
<a href="main.aspx?mode=createcollection">New Collection</a> |
<a href="main.aspx?mode=admin_SV">Settings</a> |
<a href="main.aspx?mode=documentation">Documentation</a> |
<a href="main.aspx?mode=logon">Log On</a>
</div>
<iframe name="content" src="<%= HttpUtility.HtmlAttributeEncode(page) %>" width="100%" height="600" frameborder="0"></iframe>
</body>
</html>
