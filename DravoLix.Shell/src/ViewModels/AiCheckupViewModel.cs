using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DravoLix.Core.Checkup;

namespace DravoLix.Shell.ViewModels;

/// <summary>One hardware sensor card in the AI Checkup chat.</summary>
public sealed record CheckupHardwareCard(
    string ClassId,
    string Label,
    string Evidence,
    IReadOnlyList<ChatLink> Links)
{
    /// <summary>
    /// Count is read without a null check, so Links must be a list, possibly empty; a null Links
    /// throws when the view reads this flag.
    /// </summary>
    public bool HasLinks => Links.Count > 0;
}

/// <summary>One chat bubble in the AI Checkup panel.</summary>
public sealed record ChatBubble(
    bool IsUser,
    string Text,
    IReadOnlyList<CheckupHardwareCard> Cards,
    IReadOnlyList<ChatActionButton> Actions,
    string Disclosure)
{
    /// <summary>
    /// Cards and Actions must never be null; pass empty lists for bubbles without extra sections so
    /// these flags return false.
    /// </summary>
    public bool HasCards => Cards.Count > 0;
    public bool HasActions => Actions.Count > 0;
}

/// <summary>Chat action button rendered on an assistant bubble.</summary>
public sealed record ChatActionButton(string Kind, string Label);
