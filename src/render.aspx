<%@ Page Language="C#" Inherits="render" %>
