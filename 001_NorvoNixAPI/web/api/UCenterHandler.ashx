<%@ WebHandler Language="C#" Class="NorvoNix.API.UCenterHandler" %>
