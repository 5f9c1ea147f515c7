<%@ Page Language="C#" Inherits="createcollection" %>
