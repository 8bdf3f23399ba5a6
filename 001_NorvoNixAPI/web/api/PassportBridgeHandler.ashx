<%@ WebHandler Language="C#" Class="NorvoNix.API.PassportBridgeHandler" %>
