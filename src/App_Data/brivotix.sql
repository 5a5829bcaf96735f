-- Cơ sở dữ liệu SQLite của trang (App_Data/brivotix.db được tạo từ tệp này khi chưa có).
CREATE TABLE KhuVuc (
    ID int NOT NULL PRIMARY KEY,
    KhuVuc nvarchar(200)
);

CREATE TABLE DaiHoi (
    ID int NOT NULL PRIMARY KEY,
    IDKhuVuc int NOT NULL,
    TenDaiHoi nvarchar(500),
    ThoiGian datetime
);

CREATE TABLE Account (
    ID int NOT NULL PRIMARY KEY,
    UserID nvarchar(100),
    UserName nvarchar(200),
    PassWord nvarchar(100),
    Email nvarchar(200),
    Role nvarchar(50),
    KhuVuc int NOT NULL
);

CREATE TABLE UngCuVien (
    ID int NOT NULL,
    IDDaiHoi int NOT NULL,
    KhuVuc int NOT NULL,
    Dem nvarchar(200),
    Ten nvarchar(100),
    GhiChu nvarchar(500),
    PRIMARY KEY (ID, IDDaiHoi, KhuVuc)
);

CREATE TABLE UyVien (
    ID int NOT NULL,
    IDDaiHoi int NOT NULL,
    KhuVuc int NOT NULL,
    HoTenUyVien nvarchar(200),
    ChucVu nvarchar(100),
    PRIMARY KEY (ID, IDDaiHoi, KhuVuc)
);

CREATE TABLE PhieuBau (
    ID int NOT NULL,
    IDUngCuVien int NOT NULL,
    IDDaiHoi int NOT NULL,
    KhuVuc int NOT NULL,
    IsCheck bit NOT NULL,
    PRIMARY KEY (ID, IDUngCuVien, IDDaiHoi, KhuVuc)
);

CREATE TABLE ThongTinBaoCao (
    IDDaiHoi int NOT NULL,
    KhuVuc int NOT NULL,
    TenToChucDang nvarchar(500),
    DaiHoiLanThu nvarchar(100),
    ThoiGian nvarchar(200),
    TruongBanKiemPhieu nvarchar(200),
    ThuKy nvarchar(200),
    NhiemKy nvarchar(100),
    ThoiGianGhiBienBan nvarchar(200),
    PRIMARY KEY (IDDaiHoi, KhuVuc)
);

CREATE TABLE ThongTinDaiHoi (
    IdDaiHoi int NOT NULL,
    KhuVuc int NOT NULL,
    CongressType nvarchar(100),
    NumberOfVoters int,
    TotalDelegates int,
    DelegatesPresent int,
    DelegatesPresentOfficial int,
    OfficialDelegatesPresent int,
    DelegatesDisqualified int,
    OfficialDelegatesDisqualified int,
    DelegatesAbsent int,
    OfficialDelegatesAbsent int,
    DelegatesPresentDuringVoting int,
    OfficialDelegatesPresentDuringVoting int,
    SoPhieuPhatRa int,
    SoPhieuThuVao int,
    SoPhieuHopLe int,
    SoPhieuKhongHopLe int,
    PRIMARY KEY (IdDaiHoi, KhuVuc)
);

INSERT INTO KhuVuc (ID, KhuVuc) VALUES (1, 'Đảng bộ xã An Bình'), (2, 'Đảng bộ xã Tân Phú');
INSERT INTO DaiHoi (ID, IDKhuVuc, TenDaiHoi, ThoiGian) VALUES
    (1, 1, 'Đại hội Đảng bộ xã An Bình nhiệm kỳ 2025-2030', '2025-05-20 08:00:00'),
    (2, 2, 'Đại hội Đảng bộ xã Tân Phú nhiệm kỳ 2025-2030', '2025-06-10 08:00:00');
INSERT INTO Account (ID, UserID, UserName, PassWord, Email, Role, KhuVuc) VALUES
    (1, 'admin', 'Quản trị viên', 'admin123', 'admin@example.com', 'Admin', 0);
