<%@ Page Language="C#" Inherits="NorvoNix.API.APIResponse" %>
