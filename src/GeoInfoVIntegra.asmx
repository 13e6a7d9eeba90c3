<%@ WebService Language="C#" Class="GeoInfoVIntegra.GeoInfoVIntegra" %>
