<%@ Application Codebehind="Global.asax.cs" Inherits="brivotix.MvcApplication" Language="C#" %>
