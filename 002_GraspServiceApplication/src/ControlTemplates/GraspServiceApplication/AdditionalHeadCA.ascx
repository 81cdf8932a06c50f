<%@ Control Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.ControlTemplates.GraspServiceApplication.AdditionalHeadCA, GraspServiceApplication" %>
