<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="SessionCheck.ascx.cs" Inherits="prjZalbeNo.SessionCheck" %>
