using System.ComponentModel.DataAnnotations;
using Jiaowu.Api.Domain.Academic;

namespace Jiaowu.Api.Controllers;

/// <summary>
/// Each attribute stays on its primary-constructor parameter, where MVC validation of a record
/// reads it. Null optional fields pass MaxLength and EmailAddress; Range is inclusive,
/// so 2000 and 2200 both pass.
/// </summary>
public sealed record StudentRequest(
    [Required, MaxLength(30)] string StudentNumber,
    [Required, MaxLength(50)] string Name,
    Gender Gender,
    Guid AdministrativeClassId,
    [Range(2000, 2200)] int EnrollmentYear,
    DateOnly EnrollmentDate,
    StudentStatus Status,
    DateOnly? DateOfBirth,
    [MaxLength(100)] string? EnglishName,
    [MaxLength(30)] string? IdCardNumber,
    [MaxLength(50)] string? Nationality,
    [MaxLength(50)] string? Ethnicity,
    [MaxLength(50)] string? PoliticalStatus,
    [MaxLength(100)] string? NativePlace,
    [MaxLength(300)] string? HouseholdAddress,
    [MaxLength(300)] string? CurrentAddress,
    [MaxLength(20)] string? PostalCode,
    [MaxLength(30)] string? Phone,
    [EmailAddress, MaxLength(100)] string? Email,
    [MaxLength(30)] string? Qq,
    [MaxLength(60)] string? WeChat,
    [MaxLength(50)] string? EmergencyContactName,
    [MaxLength(30)] string? EmergencyContactRelationship,
    [MaxLength(30)] string? EmergencyContactPhone,
    [MaxLength(300)] string? SpecialTags,
    [MaxLength(1000)] string? SpecialNeeds,
    [MaxLength(1000)] string? Biography,
    [MaxLength(500)] string? Notes
);

/// <summary>
/// Passwords of 8 to 100 characters are accepted. MinLength and MaxLength count string length, so a
/// 7-character password fails.
/// </summary>
public sealed record TeacherAccountActivationRequest([Required, MinLength(8), MaxLength(100)] string Password);
