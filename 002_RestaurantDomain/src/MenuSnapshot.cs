/*
 * Immutable records carrying a versioned menu of dishes and published folders.
 */
using System.Security.Cryptography;
using System.Collections.Generic;
using System;
using System.Text.Json.Serialization;

namespace Restaurant.Domain;

public record PublishedFolder(Guid Id, string Path, int Sort);

/// <summary>
/// Folders defaults to null, not to an empty list.
/// </summary>
public record MenuSnapshot(
    long Version,
    List<DishView> Dishes,
    List<PublishedFolder> Folders = null,
    long ModifierRevision = 0);
