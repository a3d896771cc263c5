<%@ Application Inherits="ServiceCensusCore.Global" Language="C#" %>
