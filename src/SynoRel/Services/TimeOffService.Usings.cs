using Autofac.Features.ResolveAnything;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using System.Transactions;
using SynoRel.DTOs;
using SynoRel.DTOs.AnnualLeavesDateRange;
using SynoRel.DTOs.EmployeeTimeOffDays;
using SynoRel.DTOs.TimeOffPeriod;
using SynoRel.Helper;
using SynoRel.Helper.Notifications;
using SynoRel.Helper.Notifications.Intersection;
using SynoRel.Interfaces;
using SynoRel.StaticData.Accessibility;
using SynoRel.StaticData.CommonAction;
using SynoRel.Utilites;
using SynoRel.Utilites.Attachments;
using PELVAVIOLeaveManagementDB.Models.ContextDocument;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral;
using PELVAVIOLeaveManagementDB.Models.ContextGeneral.MapTables;
using static System.Runtime.InteropServices.JavaScript.JSType;

namespace SynoRel.Services
{
    public partial class TimeOffService : ITimeOffService
    {
    }
}
