<%@ Application Codebehind="src/Global.asax.cs" Inherits="CSBeHereWEB.MvcApplication" Language="C#" %>
