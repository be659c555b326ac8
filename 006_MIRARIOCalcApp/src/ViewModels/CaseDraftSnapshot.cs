using System;
using MIRARIO.Calc.Core.Model;

namespace MIRARIO.Calc.App.ViewModels;

/// <summary>案件的内存快照</summary>
public sealed record CaseDraftSnapshot(
	string Token,
	DateTime SavedAt,
	CaseRecord Record);
