using System.ComponentModel.DataAnnotations;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// The property: target puts each attribute on the generated record property, where DataAnnotations
/// validation reads it. Null optional fields pass MaxLength and EmailAddress; Range is inclusive,
/// so 2000 and 2200 both pass.
/// </summary>
public sealed record StudentRequest(
    [property: Required, MaxLength(30)] string StudentNumber,
    [property: Required, MaxLength(50)] string Name,
    Gender Gender,
    Guid AdministrativeClassId,
    [property: Range(2000, 2200)] int EnrollmentYear,
    DateOnly EnrollmentDate,
    StudentStatus Status,
    DateOnly? DateOfBirth,
    [property: MaxLength(100)] string? EnglishName,
    [property: MaxLength(30)] string? IdCardNumber,
    [property: MaxLength(50)] string? Nationality,
    [property: MaxLength(50)] string? Ethnicity,
    [property: MaxLength(50)] string? PoliticalStatus,
    [property: MaxLength(100)] string? NativePlace,
    [property: MaxLength(300)] string? HouseholdAddress,
    [property: MaxLength(300)] string? CurrentAddress,
    [property: MaxLength(20)] string? PostalCode,
    [property: MaxLength(30)] string? Phone,
    [property: EmailAddress, MaxLength(100)] string? Email,
    [property: MaxLength(30)] string? Qq,
    [property: MaxLength(60)] string? WeChat,
    [property: MaxLength(50)] string? EmergencyContactName,
    [property: MaxLength(30)] string? EmergencyContactRelationship,
    [property: MaxLength(30)] string? EmergencyContactPhone,
    [property: MaxLength(300)] string? SpecialTags,
    [property: MaxLength(1000)] string? SpecialNeeds,
    [property: MaxLength(1000)] string? Biography,
    [property: MaxLength(500)] string? Notes
);

/// <summary>
/// Passwords of 8 to 100 characters are accepted. MinLength and MaxLength count string length, so a
/// 7-character password fails.
/// </summary>
public sealed record TeacherAccountActivationRequest([property: Required, MinLength(8), MaxLength(100)] string Password);
