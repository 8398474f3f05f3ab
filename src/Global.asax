<%@ Application Inherits="PasswordstateMobile.MvcApplication" Language="C#" %>
