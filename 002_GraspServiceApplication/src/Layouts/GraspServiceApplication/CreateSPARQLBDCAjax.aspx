<%@ Page Language="C#" AutoEventWireup="true" Inherits="GraspServiceApplication.Layouts.GraspServiceApplication.CreateSPARQLBDCAjax, GraspServiceApplication" %>
