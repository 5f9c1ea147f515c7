<%@ Page Language="C#" Inherits="search" %>
