<%@ WebHandler Language="C#" Class="LorvoRia.API.PassportHandler" %>
