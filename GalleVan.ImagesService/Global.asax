<%@ Application Codebehind="Global.asax.cs" Inherits="GalleVan.ImagesService.ImagesService" Language="C#" %>
