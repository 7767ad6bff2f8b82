<%@ WebHandler Language="C#" CodeBehind="RequireActivationKey.ashx.cs" Class="com.evmetra.mongopro.Api.RequireActivationKey" %>
