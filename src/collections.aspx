<%@ Page Language="C#" Inherits="collections" %>
