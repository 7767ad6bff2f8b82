<%@ WebHandler Language="C#" CodeBehind="Download.ashx.cs" Class="com.evmetra.mongopro.Api.Download" %>
