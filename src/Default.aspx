<%@ Page Language="C#" Inherits="_Default" %>
<% Response.Redirect("main.aspx"); %>
