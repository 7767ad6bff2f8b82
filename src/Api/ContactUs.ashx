<%@ WebHandler Language="C#" CodeBehind="ContactUs.ashx.cs" Class="com.evmetra.mongopro.Api.ContactUs" %>
